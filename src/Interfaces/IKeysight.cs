using KeysightManager.Enums;
using KeysightManager.Models;

namespace KeysightManager.Interfaces
{
    /// <summary>
    /// Contract for one connected bench multimeter. Open must succeed before any measurement, and
    /// Close releases the session. Every measurement averages the requested number of readings, so
    /// an averages value of 1 gives a single reading and larger values multiply the measurement
    /// time. The interface does not say what an averages value of 0 does, so callers should pass at
    /// least 1. Voltage methods take a parameters object, while resistance and current methods take
    /// a scale plus averages directly. MeasureContinuity reduces averaged readings to a single
    /// closed-or-open result instead of returning a value. Current methods are documented as shunt
    /// measurements, which is why an external mux controller may need to route the signal first.
    /// KeyID is the configured identifier given to Open, and it is the value used to locate the
    /// instrument.
    /// </summary>
    public interface IKeysight
    {
        /// <summary>
        /// Gets a value indicating whether the instrument connection is currently established.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets the configured key identifier used to locate the instrument.
        /// </summary>
        string KeyID { get; }

        /// <summary>
        /// Opens the VISA connection for the specified instrument key identifier.
        /// </summary>
        /// <param name="keyID">Configured key identifier for the instrument.</param>
        /// <param name="terminationCharacter">VISA termination character applied to the instrument session.</param>
        /// <param name="terminationCharacterEnabled">Indicates whether VISA termination-character mode should be enabled.</param>
        void Open(string keyID, byte terminationCharacter, bool terminationCharacterEnabled);

        /// <summary>
        /// Closes the instrument connection and releases the associated VISA resources.
        /// </summary>
        void Close();

        /// <summary>
        /// Clears the instrument status registers.
        /// </summary>
        void Clear();

        /// <summary>
        /// Measures DC voltage using the supplied configuration.
        /// </summary>
        /// <param name="voltageParameters">Voltage measurement parameters.</param>
        /// <returns>The averaged DC voltage value in volts.</returns>
        double MeasureVoltageDC(VoltageParameters voltageParameters);

        /// <summary>
        /// Measures AC voltage using the supplied configuration.
        /// </summary>
        /// <param name="voltageParameters">Voltage measurement parameters.</param>
        /// <returns>The averaged AC voltage value in volts.</returns>
        double MeasureVoltageAC(VoltageParameters voltageParameters);

        /// <summary>
        /// Measures resistance in ohms using the selected range and number of averaged samples.
        /// </summary>
        /// <param name="scale">Requested resistance range.</param>
        /// <param name="averages">Number of instrument readings to average. Use <c>1</c> for a single reading.</param>
        /// <returns>The averaged resistance value in ohms.</returns>
        double MeasureResistance(ResistanceScale scale, uint averages);

        /// <summary>
        /// Determines whether a continuity measurement reports a closed circuit.
        /// </summary>
        /// <param name="averages">Number of instrument readings to average. Use <c>1</c> for a single reading.</param>
        /// <returns><see langword="true"/> when the averaged result indicates continuity; otherwise <see langword="false"/>.</returns>
        bool MeasureContinuity(uint averages);

        /// <summary>
        /// Measures DC current using a shunt measurement method.
        /// </summary>
        /// <param name="scale">Requested current range.</param>
        /// <param name="averages">Number of instrument readings to average. Use <c>1</c> for a single reading.</param>
        /// <returns>The averaged DC current value in amps.</returns>
        double MeasureCurrentDC(CurrentScale scale, uint averages);

        /// <summary>
        /// Measures AC current using a shunt measurement method.
        /// </summary>
        /// <param name="scale">Requested current range.</param>
        /// <param name="averages">Number of instrument readings to average. Use <c>1</c> for a single reading.</param>
        /// <returns>The averaged AC current value in amps.</returns>
        double MeasureCurrentAC(CurrentScale scale, uint averages);
    }
}
