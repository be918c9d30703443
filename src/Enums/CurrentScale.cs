namespace KeysightManager.Enums
{
    /// <summary>
    /// Represents the current scales for Keysight measurements.
    /// </summary>
    public enum CurrentScale
    {
        /// <summary>
        /// Members run from smallest to largest range, so adding a scale belongs in that order.
        /// </summary>
        Scale10mA,
        Scale100mA,
        Scale1A,
        Scale2A,
        Scale3A
    }
}
