/*
 * Maps named operations to the SCPI command text sent to the meter, and checks per-instrument
 * overrides against those names. KeysightBase.GetCommand looks an operation up in the dictionary
 * that Copy builds and falls back to GetDefault when it is absent. ConfigureCommandOverrides calls
 * Copy before a session opens. Because Validate checks override keys against the Defaults keys, an
 * override can replace a known operation but cannot add a new one.
 */
using System;
using System.Collections.Generic;

namespace KeysightManager.Devices;

internal static class KeysightCommands
{
    /// <summary>
    /// Keys are compared ordinally, so case must match exactly; KeysightBase passes these same
    /// strings as literals.
    /// </summary>
    internal const string ReadMeasurementKey = "ReadMeasurement";
    internal const string ResetKey = "Reset";
    internal const string ClearStatusKey = "ClearStatus";
    internal const string ConfigureVoltageDCKey = "ConfigureVoltageDC";
    internal const string ConfigureVoltageACKey = "ConfigureVoltageAC";
    internal const string ConfigureCurrentDCKey = "ConfigureCurrentDC";
    internal const string ConfigureCurrentACKey = "ConfigureCurrentAC";
    internal const string ConfigureResistanceKey = "ConfigureResistance";
    internal const string ConfigureContinuityKey = "ConfigureContinuity";
    internal const string ConfigureFrequencyKey = "ConfigureFrequency";
    internal const string EnableVoltageACAutoRangeKey = "EnableVoltageACAutoRange";
    internal const string DisableVoltageACAutoRangeKey = "DisableVoltageACAutoRange";

    internal const string ConfigureVoltageDC = "CONF:VOLT:DC";
    internal const string ConfigureVoltageAC = "CONF:VOLT:AC";
    internal const string ConfigureCurrentDC = "CONF:CURR:DC";
    internal const string ConfigureCurrentAC = "CONF:CURR:AC";
    internal const string ConfigureResistance = "CONF:RES";
    internal const string ConfigureContinuity = "CONF:CONT";
    internal const string ConfigureFrequency = "CONF:FREQ";
    internal const string AutoRangeVoltageAC = "VOLT:RANG:AC:AUTO";

    /// <summary>
    /// The key set of Defaults is also the list of operations that Validate accepts. Configure
    /// entries hold only the command head, and callers append range and resolution, e.g.
    /// "CONF:VOLT:DC 10, 0.1".
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        [ReadMeasurementKey] = "READ?",
        [ResetKey] = "*RST",
        [ClearStatusKey] = "*CLS",
        [ConfigureVoltageDCKey] = ConfigureVoltageDC,
        [ConfigureVoltageACKey] = ConfigureVoltageAC,
        [ConfigureCurrentDCKey] = ConfigureCurrentDC,
        [ConfigureCurrentACKey] = ConfigureCurrentAC,
        [ConfigureResistanceKey] = ConfigureResistance,
        [ConfigureContinuityKey] = ConfigureContinuity,
        [ConfigureFrequencyKey] = ConfigureFrequency,
        [EnableVoltageACAutoRangeKey] = "VOLT:RANG:AC:AUTO ON",
        [DisableVoltageACAutoRangeKey] = "VOLT:RANG:AC:AUTO OFF"
    };

    /// <summary>
    /// Indexes directly, so an operation missing from Defaults throws KeyNotFoundException instead
    /// of returning null.
    /// </summary>
    internal static string GetDefault(string operation)
    {
        return Defaults[operation];
    }

    /// <summary>
    /// Returns a new dictionary, so later changes to the caller's collection do not reach the
    /// device. Each pair is validated before it is added, and a repeated key throws from
    /// Dictionary.Add, so the first bad entry aborts the whole copy.
    /// </summary>
    internal static Dictionary<string, string> Copy(IEnumerable<KeyValuePair<string, string>>? overrides, string identity)
    {
        if (overrides is null)
        {
            throw new ArgumentNullException(nameof(overrides), $"Keysight '{identity}': commandOverrides must be a dictionary.");
        }

        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in overrides)
        {
            Validate(line.Key, line.Value, identity);
            copy.Add(line.Key, line.Value);
        }

        return copy;
    }

    /// <summary>
    /// Rejects a null or unknown operation, a null, empty or whitespace command, and any CR, LF or
    /// NUL, so each override stays one line of text.
    /// </summary>
    internal static void Validate(string operation, string command, string identity)
    {
        if (operation is null || !Defaults.ContainsKey(operation))
        {
            throw new ArgumentException($"Keysight '{identity}': unknown commandOverrides operation '{operation}'.");
        }

        if (string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException($"Keysight '{identity}': commandOverrides.{operation} must be a non-empty string.");
        }

        if (command.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
        {
            throw new ArgumentException($"Keysight '{identity}': commandOverrides.{operation} cannot contain CR, LF, or NUL.");
        }
    }
}
