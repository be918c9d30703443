namespace KeysightManager.Enums
{
    /// <summary>
    /// Represents the voltage scales for Keysight measurements.
    /// </summary>
    public enum VoltageScale
    {
        /// <summary>
        /// Members run from smallest to largest range, so new scales keep that order.
        /// </summary>
        Scale100mV,
        Scale1V,
        Scale10V,
        Scale100V,
        Scale1000V
    }
}
