using Ivi.Visa.Interop;

using IDEA.Extensions;
using IDEA.Hardware.Devices;

using KeysightManager.Enums;
using KeysightManager.Helpers;
using KeysightManager.Interfaces;
using KeysightManager.Models;

using Serilog;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace KeysightManager.Devices;
/// <summary>
/// Shared SCPI driver. Every measurement checks the connection, then configures and reads while
/// holding MultimeterLock, so only one command sequence reaches the instrument at a time.
/// </summary>
public abstract class KeysightBase : Device, IKeysight
{
    protected const string cmdConfigVoltageDC = "CONF:VOLT:DC";
    protected const string cmdConfigVoltageAC = "CONF:VOLT:AC";
    protected const string cmdConfigCurrentDC = "CONF:CURR:DC";
    protected const string cmdConfigCurrentAC = "CONF:CURR:AC";
    protected const string cmdConfigResistance = "CONF:RES";
    protected const string cmdConfigContinuity = "CONF:CONT";
    protected const string cmdConfigFrequency = "CONF:FREQ";
    protected const string cmdAutoRangeVoltageAC = "VOLT:RANG:AC:AUTO";

    private bool _sessionStarted;
    public const double VoltageResolution = 0.1; // Standard for DMM6 and 34470A
    public const double CurrentResolution = 0.00001; // Standard for DMM6 and 34470A
    public const double ResistanceResolution = 0.00001; // Standard for DMM6 and 34470A
    protected string _lastConfigCommandSet;
    /// <summary>Validates the parameterized measure value and throws an ArgumentOutOfRangeException if outside of range.</summary>
    /// <param name="valueMeasured">The recently obtained measure in Voltage or Current.</param>
    private static void ValidateMeasure(double valueMeasured)
    {
        // Readings near +9.9E+37 or -9.9E+37 are the instrument's overload value. Any reading whose
        // magnitude is from 9.89E+37 to 9.91E+37 inclusive is treated as out of range.
        const double highMeasureRange = 9.91E+37; // Values are out of range when they are near 9.9E+37 as limiting value.
        const double lowMeasureRange = 9.89E+37; // Act conservative and set the lower value at 9.89E+37 instead.
        if (highMeasureRange >= Math.Abs(valueMeasured) && Math.Abs(valueMeasured) >= lowMeasureRange)
            throw new ArgumentOutOfRangeException(nameof(valueMeasured), "Measure is out of range, select a proper scale to the measure.");
    }

    /// <summary>Ivi.Visa.Interop class for handling low level communication with multimeter.</summary>
    protected FormattedIO488 Multimeter { get; set; }
    /// <summary>Keysight type assigned to this object.</summary>
    public KeysightType KeysightType { get; protected set; }
    /// <summary>Key ID to be connected.</summary>
    public string KeyID { get; protected set; }

    /// <summary>
    /// Keys are case-sensitive and must match the operation names exactly.
    /// </summary>
    private Dictionary<string, string> _commandOverrides = new(StringComparer.Ordinal);
    protected readonly object MultimeterLock = new();

    protected KeysightBase()
    {
        KeyID = "No Key ID assigned";
        IsConnected = false;
        _lastConfigCommandSet = string.Empty;
    }

    /// <summary>
    /// Must be called before the first Open. Once a session has started, overrides stay fixed even
    /// after Close.
    /// </summary>
    public void ConfigureCommandOverrides(IEnumerable<KeyValuePair<string, string>> overrides)
    {
        if (_sessionStarted || IsConnected)
        {
            throw new InvalidOperationException($"Keysight '{Name}' command overrides are fixed for the session.");
        }

        // The validated copy replaces all earlier overrides, and later changes to the caller's
        // collection have no effect.
        _commandOverrides = KeysightCommands.Copy(overrides, $"{Name} ({KeysightType}, {KeyID})");
    }

    /// <summary>
    /// An override wins over the default. An operation name with neither throws from the default
    /// lookup.
    /// </summary>
    protected string GetCommand(string operation)
    {
        if (_commandOverrides.TryGetValue(operation, out var command))
        {
            return command;
        }

        return KeysightCommands.GetDefault(operation);
    }

    protected virtual void WriteCommand(string command)
    {
        Multimeter.WriteString(command);
    }

    protected virtual string ReadResponse()
    {
        return Multimeter.ReadString();
    }


    protected virtual void OpenConnection(string keyID, byte terminationCharacter, bool terminationCharacterEnabled)
    {
        var resourceManager = new ResourceManager();
        try
        {
            Multimeter = new FormattedIO488()
            {
                // Constructor for conecting into the Keysight.
                IO = (IMessage)resourceManager.Open(keyID)
            };
            Multimeter.IO.TerminationCharacter = terminationCharacter;
            Multimeter.IO.TerminationCharacterEnabled = terminationCharacterEnabled;
        }
        catch (COMException e)
        {
            Log.Error(e, "Could not connect to Keysight {KeysightType} with id '{KeyID}'.", KeysightType, keyID);
            throw new Exception($"Could not connect to {KeysightType} with id '{keyID}'.");
        }
        // Every read must answer within 5000 ms, so one READ? that takes longer fails the whole
        // measurement.
        Multimeter.IO.Timeout = 5000;
    }

    protected virtual void CloseConnection()
    {
        Multimeter.IO.Close();
    }

    #region IKeysight Operations ################
    /// <summary>
    /// The default termination is LF (0x0A), which is why overrides may not contain a line break.
    /// </summary>
    public void Open(string keyID, byte terminationCharacter = 0x0A, bool terminationCharacterEnabled = true)
    {
        if (string.IsNullOrEmpty(keyID))
        {
            throw new Exception($"Key ID is not a valid ID. Is null or empty.");
        }
        // Set before connecting, so even a failed Open freezes the command overrides.
        _sessionStarted = true;
        KeyID = keyID;
        OpenConnection(keyID, terminationCharacter, terminationCharacterEnabled);
        IsConnected = true;
        // Reset after connecting puts the instrument in a known state and empties the config
        // cache.
        Clear();
    }
    /// <summary>Resets and clears the device, then closes the connection to the Keysight.</summary>
    public void Close()
    {
        // Calling Close when not connected does nothing, so repeated calls are allowed.
        if (!IsConnected)
        {
            return;
        }
        try
        {
            Clear();
        }
        finally
        {
            // A failed reset still closes the session.
            CloseConnection();
            IsConnected = false;
        }
    }

    /// <summary>Resets and clears the status of the device</summary>
    public void Clear()
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }

        lock (MultimeterLock)
        {
            WriteCommand(GetCommand("Reset"));
            WriteCommand(GetCommand("ClearStatus"));
            // Reset drops the instrument configuration, so the cache is emptied to force the next
            // DC voltage measurement to resend it.
            _lastConfigCommandSet = string.Empty;
        }
    }
    #endregion

    /// <summary>Performs the measure over the specified averages or averages time.</summary>
    /// <param name="averages">Count of averages to be used when getting a measure.</param>
    /// <param name="averageTimeMs">Average count will be calculated based on the time in milliseconds given.</param>
    /// <param name="useMaxValue">If true, it will use the max value of the sampled amount. If false it will use the average of the sampled amount. (Recommended for noisy environments)</param>
    /// <returns>(un)weighted average of values within the given amount and boolean of whether it was collected within tolerance</returns>
    protected double PerformMeasure(uint averages, uint averageTimeMs = 0, bool useMaxValue = false)
    {
        // Times below 100 ms fall back to a fixed count. For example, 50 ms with 3 averages takes
        // three readings.
        if (averageTimeMs < 100)
        {
            return MeasureWithinCount(averages, useMaxValue);
        }
        else
        {
            return MeasureWithinTime(averageTimeMs, useMaxValue);
        }
    }

    /// <summary>Performs and measures a value within the given count.</summary>
    /// <param name="averages">Samples to weigh the values between</param>
    /// <param name="useMaxValue">Whether to use the max value sampled or the average of the samples</param>
    /// <exception cref="ArgumentOutOfRangeException">If averages is 0</exception>
    private double MeasureWithinCount(uint averages, bool useMaxValue = false)
    {
        if (averages == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(averages), "Averages count cannot be zero, it has to be 1 or greater.");
        }
        List<double> list = [];
        double totalValues = 0;

        for (int i = 0; i < averages; i++)
        {
            double value = PerformSingleMeasure();
            if (useMaxValue)
            {
                list.Add(value);
            }
            totalValues += value;
        }

        // For readings 1.0, 1.2 and 1.1 the mean is 1.1 and the max is 1.2.
        return useMaxValue == true ? list.Max() : totalValues / averages;
    }

    /// <summary>
    /// Performs and measures a value within the given time.
    /// </summary>
    /// <param name="averageTimeMs">Time allotted to sample</param>
    /// <param name="useMaxValue">Whether to use the max value sampled or the average of the samples</param>
    /// <exception cref="ArgumentOutOfRangeException">If averageTimeMs is less than 100</exception>
    private double MeasureWithinTime(uint averageTimeMs, bool useMaxValue)
    {
        if (averageTimeMs < 100)
        {
            throw new ArgumentOutOfRangeException(nameof(averageTimeMs), "Average Time cannot be less than 100ms.");
        }
        List<double> list = [];
        double totalValues = 0;
        int totalCount = 0;
        var stopwatch = Stopwatch.StartNew();
        // The first check runs at almost zero elapsed time, so at least one sample is always
        // taken. The last reading can start just before the limit, so the total run may exceed
        // averageTimeMs. The sample count depends on how fast the instrument answers.
        while (stopwatch.Elapsed.TotalMilliseconds <= averageTimeMs)
        {
            var value = PerformSingleMeasure();
            if (useMaxValue)
            {
                list.Add(value);
            }
            totalValues += value;
            totalCount++;
        }
        Log.Fatal("took {Count} samples", totalCount);
        return useMaxValue == true ? list.Max() : totalValues / totalCount;
    }


    /// <summary>
    /// Performs a single measure on the multimeter.
    /// The instrument is set to wait for a measure on trigger so this method is synchronous.
    /// </summary>
    /// <returns>The measured value.</returns>
    private double PerformSingleMeasure()
    {
        //Take a measurement
        WriteCommand(GetCommand("ReadMeasurement"));

        // A non-numeric reply or an overload reading throws, which aborts the whole average.
        double value = ReadResponse().Parse<double>();
        ValidateMeasure(value);
        return value;
    }



    #region MeasureDCVoltage ##
    /// <summary>Takes a voltage measure and returns ther result as the average of the amount of samples or the highest value if GetMaxValue is true. Throws an exception if the device is not connected.</summary>
    /// <param name="vParams">Scale, averages, average time, max value selection and resolution of the voltage measure.</param>
    /// <returns>
    /// The measured double value for voltage.
    /// </returns>
    public virtual double MeasureVoltageDC(VoltageParameters vParams)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            double voltageScale = KeysightScalesFormatter.GetVoltageScaleValue(vParams.Scale);
            string configCmdSet = $"{GetCommand("ConfigureVoltageDC")} {voltageScale}, {vParams.VoltageResolution}";

            // Only DC voltage uses the cache. Other measurements empty it, so switching back
            // always reconfigures.
            if (_lastConfigCommandSet != null && string.Compare(_lastConfigCommandSet, configCmdSet, StringComparison.OrdinalIgnoreCase) != 0)
            {
                Log.Debug("Setting new DMM config: {Config}", configCmdSet);
                WriteCommand(configCmdSet);
                _lastConfigCommandSet = configCmdSet;
            }
            return PerformMeasure(vParams.Averages, vParams.AverageTimeMs, vParams.GetMaxValue);
        }
    }
    #endregion
    #region MeasureACVoltage ##
    /// <summary>Obtains AC Voltage in Volts from the device.</summary>
    /// <param name="vParams">Scale, averages and voltage resolution to be used in the measure.</param>
    /// <returns>
    /// The measured double value for voltage.
    /// </returns>
    public double MeasureVoltageAC(VoltageParameters vParams)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            double voltageScale = KeysightScalesFormatter.GetVoltageScaleValue(vParams.Scale);
            _lastConfigCommandSet = string.Empty;
            WriteCommand($"{GetCommand("ConfigureVoltageAC")} {voltageScale}, {vParams.VoltageResolution}");
            return PerformMeasure(vParams.Averages);
        }
    }
    #endregion

    #region MeasureResistance ##
    /// <summary>Obtains Resistance in Ohms from the Keysight device using the given Ohms scale.</summary>
    /// <param name="scale">Resistance scale to apply.</param>
    /// <param name="averages">Amount of samples to write in order to obtain the final measure in Ohms.</param>
    /// <returns>Received measure in Ohms.</returns>
    /// <exception cref="Exception">Thrown when the device is not connected.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When the averages is zero in the MeasureWithinCount().</exception>
    public double MeasureResistance(ResistanceScale scale, uint averages = 1)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            double resistanceScale = KeysightScalesFormatter.GetResistanceScaleValue(scale);
            _lastConfigCommandSet = string.Empty;
            WriteCommand($"{GetCommand("ConfigureResistance")} {resistanceScale}, {ResistanceResolution}");
            return PerformMeasure(averages);
        }
    }
    #endregion
    #region MeasureContinuity ##
    /// <summary>Measures continuity on the Keysight meter by configuring the device for continuity.</summary>
    /// <param name="averages">The amount of samples to compute to obtain the final average in the measure on Ohms.</param>
    /// <returns>True if the continuity pass otherwise it will be false.</returns>
    public bool MeasureContinuity(uint averages = 1)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            _lastConfigCommandSet = string.Empty;
            WriteCommand(GetCommand("ConfigureContinuity"));
            try
            {
                var value = PerformMeasure(averages);
                // Passes for readings from 0 to 10 inclusive. An overload reading returns false
                // instead of throwing.
                return value <= 10 && value >= 0;
            }
            catch (ArgumentOutOfRangeException ex) when (ex.ParamName == "valueMeasured")
            {
                Log.Warning("MeasureContinuity ex: {Message}", ex.Message);
                return false;
            }
        }
    }
    #endregion

    #region MeasureCurrentDC ##
    /// <summary>Obtains the Current in Amps from the Keysight device using the given Current scale.</summary>
    /// <param name="scale">Current scale to apply.</param>
    /// <param name="averages">Amount of samples to write in order to obtain the final measure in Amps.</param>
    /// <returns>Received measure in Amps.</returns>
    /// <exception cref="Exception">Thrown when the device is not connected.</exception>
    public virtual double MeasureCurrentDC(CurrentScale scale, uint averages = 1)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            var currentValue = KeysightScalesFormatter.GetCurrentScaleValue(scale);
            _lastConfigCommandSet = string.Empty;
            WriteCommand($"{GetCommand("ConfigureCurrentDC")} {currentValue}, {CurrentResolution}");
            return PerformMeasure(averages);
        }
    }
    #endregion
    #region MeasureCurrentAC
    /// <summary>Obtains Current in Amps from the device.</summary>
    /// <param name="scale">Scale value for the computations.</param>
    /// <param name="averages">Number of measures to be averaged until the final measure is obtained.</param>
    /// <returns>
    /// The measured double value for current.
    /// </returns>
    /// <exception cref="Exception">Thrown when the device is not connected.</exception>
    public double MeasureCurrentAC(CurrentScale scale, uint averages = 1)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            var currentValue = KeysightScalesFormatter.GetCurrentScaleValue(scale);
            _lastConfigCommandSet = string.Empty;
            WriteCommand($"{GetCommand("ConfigureCurrentAC")} {currentValue}");
            return PerformMeasure(averages);
        }
    }
    #endregion
    #region MeasureRFFrequency
    /// <summary>Measures the RF Frequency applied through the digital multimeter.</summary>
    /// <param name="scale">Scale value for the computations.</param>
    /// <param name="averages">Number of measures to be averaged until the final measure is obtained.</param>
    /// <returns>
    /// The measured double value for frequency.
    /// </returns>
    /// <exception cref="Exception">Thrown when the device is not connected.</exception>
    public virtual double MeasureFrequency(FrequencyScale scale, uint averages = 1, Resolution resolution = Resolution.Slow)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            // AC auto range is on only for this measurement. The finally block turns it off even
            // when the reading fails.
            WriteCommand(GetCommand("EnableVoltageACAutoRange"));
            var frequencyValue = KeysightScalesFormatter.GetFrequencyScaleValue(scale);
            _lastConfigCommandSet = string.Empty;
            WriteCommand($"{GetCommand("ConfigureFrequency")} {frequencyValue}");

            try
            {
                return PerformMeasure(averages);
            }
            finally
            {
                WriteCommand(GetCommand("DisableVoltageACAutoRange"));
            }

        }
    }
    #endregion

    /// <summary>
    /// Get the string value of the resolution enum to be used with the SCPI commands
    /// </summary>
    /// <param name="resolution">Resolution value provided via VoltageParameters</param>
    /// <returns>String value formatted for SCPI command</returns>
    /// <exception cref="ArgumentOutOfRangeException">If the enum value does not have a corresponding string value</exception>
    protected string GetResolutionString(Resolution resolution)
    {
        // None gives an empty string, so the command ends after the comma.
        return resolution switch
        {
            Resolution.None => string.Empty,
            Resolution.Slow => "SLOW",
            Resolution.Medium => "MED",
            Resolution.Fast => "FAST",
            _ => throw new ArgumentOutOfRangeException(nameof(resolution)),
        };
    }
}
