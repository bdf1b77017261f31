using System.Windows.Forms;
using SyreLix;
using System.Xml.Serialization;

namespace WELBENIX
{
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
