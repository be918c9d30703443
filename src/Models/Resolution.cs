namespace KeysightManager.Models
{
    /// <summary>
    /// Shared trigger-resolution vocabulary used across instrument managers to describe the fidelity
    /// of a measurement.
    /// </summary>
    public enum Resolution
    {
        /// <summary>
        /// No resolution directive is emitted -- the instrument's current settings are left alone.
        /// </summary>
        None,

        /// <summary>
        /// Longest integration period for maximum accuracy and noise rejection.
        /// </summary>
        Slow,

        /// <summary>
        /// Balanced integration period.
        /// </summary>
        Medium,

        /// <summary>
        /// Shortest integration period for maximum throughput.
        /// </summary>
        Fast,
    }
}
