namespace KeysightManager.Enums
{
    /// <summary>
    /// Represents the resistance scales for Keysight measurements.
    /// </summary>
    public enum ResistanceScale
    {
        /// <summary>
        /// Members run from smallest to largest range; the lowercase k in Scale100k_Ohms is the
        /// spelling callers must use.
        /// </summary>
        Scale100_Ohms,
        Scale1K_Ohms,
        Scale10K_Ohms,
        Scale100k_Ohms,
        Scale1M_Ohms,
        Scale10M_Ohms,
        Scale100M_Ohms,
    }
}
