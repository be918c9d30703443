namespace KeysightManager.Models
{
    /// <summary>
    /// Identifies which measurement function a measurement context describes. Mux implementations
    /// use this to decide whether any action is required (e.g. current-shunt measurements need the
    /// mux to close before the measurement is taken).
    /// </summary>
    public enum MultimeterMeasurementKind
    {
        /// <summary>
        /// Mux implementations branch on these values, so adding or renaming a member changes which
        /// measurements close contacts. CurrentDCShunt and CurrentDC are separate kinds.
        /// </summary>
        Continuity,
        Resistance,
        CurrentDCShunt,
        VoltageDC,
        VoltageAC,
        CurrentDC,
        Frequency,
    }
}
