/*
 * Multimeter driver that reuses KeysightBase for connection, locking and sampling, but replaces
 * three measurements with command forms that carry a speed word (SLOW, MED, FAST) where the base
 * sends a numeric resolution. DC voltage keeps the base's cache of the last configuration. DC
 * current and frequency always resend their configuration and empty that cache.
 */
using Ivi.Visa.Interop;

using IDEA.CommonModels;

using KeysightManager.Enums;
using KeysightManager.Helpers;
using KeysightManager.Models;

using Serilog;

using System;

namespace KeysightManager.Devices;
public class KeysightEDU33450A : KeysightBase
{

    public override HardwareDeviceType DeviceType => HardwareDeviceType.Multimeter;

    public KeysightEDU33450A() : base(){
        KeysightType = KeysightType.EDU34450A;
    }

    public override double MeasureVoltageDC(VoltageParameters vParams)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            double voltageScale = KeysightScalesFormatter.GetVoltageScaleValue(vParams.Scale);
            // With the default commands, Scale10V and Resolution.Fast give "CONF:VOLT:DC 10,
            // FAST". The command is written only when it differs, ignoring case, from the last one
            // sent. Clear and the other measurements empty that cache, so the next call writes it
            // again.
            string configCmdSet = $"{GetCommand("ConfigureVoltageDC")} {voltageScale}, {GetResolutionString(vParams.Resolution)}";

            if (_lastConfigCommandSet != null && string.Compare(_lastConfigCommandSet, configCmdSet, StringComparison.OrdinalIgnoreCase) != 0)
            {
                WriteCommand(configCmdSet);
                _lastConfigCommandSet = configCmdSet;
            }
            return PerformMeasure(vParams.Averages, vParams.AverageTimeMs, vParams.GetMaxValue);
        }
    }
    public override double MeasureCurrentDC(CurrentScale scale, uint averages = 1)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)
        {
            // The 2 A scale is raised to 3 A before lookup, so a 2 A request is sent as
            // "CONF:CURR:DC 3A, FAST".
            if (scale == CurrentScale.Scale2A)
            {
                scale = CurrentScale.Scale3A;
            }
            var currentValue = KeysightScalesFormatter.GetCurrentScaleValue(scale);
            _lastConfigCommandSet = string.Empty;
            WriteCommand($"{GetCommand("ConfigureCurrentDC")} {currentValue}A, FAST");
            return PerformMeasure(averages);
        }
    }
    public override double MeasureFrequency(FrequencyScale scale, uint averages = 1, Resolution resolution = Resolution.Slow)
    {
        if (!IsConnected)
        {
            throw new Exception($"Keysight {KeysightType} is not connected.");
        }
        lock (MultimeterLock)

        {
            string configCmdSet = $"{GetCommand("ConfigureFrequency")} {KeysightScalesFormatter.GetFrequencyScaleValue(scale)}, {GetResolutionString(resolution)}";
            WriteCommand(configCmdSet);
            _lastConfigCommandSet = string.Empty;
            // A time of zero keeps PerformMeasure on count-based sampling.
            return PerformMeasure(averages, 0);
        }
    }
}
