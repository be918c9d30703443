namespace KeysightManager.Enums
{
    /// <summary>
    /// Represents the frequency scales for Keysight measurements.
    /// </summary>
    public enum FrequencyScale
    {
        /// <summary>
        /// Members run from lowest to highest frequency, so new scales keep that order.
        /// </summary>
        Scale1Hz,
        Scale100Hz,
        Scale1KHz,
        Scale10KHz,
        Scale100KHz,
        Scale1MHz
    }
}
