namespace WELBENIX
{
    /// <summary>
    /// An ED4 device. Its ToString() text is the name its panel settings are stored under.
    /// </summary>
    public class ED4
    {
        /// <summary>
        /// Explicit values fix each member's numeric form, which XML serialization does not use.
        /// </summary>
        public enum EncoderType
        {
            None = 0, Analog = 1, PWM = 2, Quadrature = 3
        }
        public enum OverflowConfig
        {
            None = 0, Wrap = 1, Hold = 2, Blink = 3
        }
    }
}
