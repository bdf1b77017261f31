namespace SyreLix
{
    /// <summary>
    /// How a virtual panel display is updated.
    /// </summary>
    public enum UpdateMethod
    {
        /// <summary>
        /// Update on every refresh interval (RefreshDisplayInterval).
        /// </summary>
        Interval,
        /// <summary>
        /// Update when the value has moved by the threshold (EncoderCountThreshold).
        /// </summary>
        Relative
    }
}
