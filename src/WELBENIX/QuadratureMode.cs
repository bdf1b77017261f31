/*
 * Six named modes: three quadrature multiples, velocity, capture and step-direction.
 */
namespace WELBENIX
{
    public enum QuadratureMode
    {
		QuadX1,
		QuadX2,
		QuadX4,
		Velocity,
		Capture,
		StepDirection
    }
}
