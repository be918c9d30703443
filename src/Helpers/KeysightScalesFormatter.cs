using KeysightManager.Enums;

using System;

namespace KeysightManager.Helpers;
/// <summary>
/// Each scale maps to its full-scale number in base units, and numeric ranges map back to the
/// smallest scale that holds them.
/// </summary>
public static class KeysightScalesFormatter
{

    /// <summary>
    /// The value is written straight into the configure command, e.g. Scale10V gives "10".
    /// </summary>
    public static double GetVoltageScaleValue(VoltageScale scale) {
        return scale switch
        {
            VoltageScale.Scale100mV => 0.1,
            VoltageScale.Scale1V => 1,
            VoltageScale.Scale10V => 10,
            VoltageScale.Scale100V => 100,
            VoltageScale.Scale1000V => 1000,
            _ => throw new Exception("Scale for voltage is not in a valid range."),
        };
    }

    /// <summary>Convert the parameterized voltage value to the proper voltage scale.</summary>
    /// <param name="range">Value to convert into voltage scale.</param>
    /// <returns>VScale returned by the input voltage value</returns>
    public static VoltageScale GetVoltageScale(double range) {
        // Obtain and assign the scale
        return range switch
        {
            <= 0.1 => VoltageScale.Scale100mV,
            <= 1 => VoltageScale.Scale1V,
            <= 10 => VoltageScale.Scale10V,
            <= 100 => VoltageScale.Scale100V,
            _ => VoltageScale.Scale1000V,
        };
    }

    /// <summary>
    /// Scale2A is listed here, but the EDU model replaces it with Scale3A before calling this.
    /// </summary>
    public static double GetCurrentScaleValue(CurrentScale scale){
        return scale switch
        {
            CurrentScale.Scale10mA => 0.01,
            CurrentScale.Scale100mA => 0.1,
            CurrentScale.Scale1A => 1,
            CurrentScale.Scale2A => 2,
            CurrentScale.Scale3A => 3,
            _ => throw new InvalidOperationException("Scale for current is not in a valid range."),
        };
    }

    public static double GetResistanceScaleValue(ResistanceScale scale)
    {
        return scale switch
        {
            ResistanceScale.Scale100_Ohms => 100,
            ResistanceScale.Scale1K_Ohms => 1000,
            ResistanceScale.Scale10K_Ohms => 10000,
            ResistanceScale.Scale100k_Ohms => 100000,
            ResistanceScale.Scale1M_Ohms => 1000000,
            ResistanceScale.Scale10M_Ohms => 10000000,
            ResistanceScale.Scale100M_Ohms => 100000000,
            _ => throw new InvalidOperationException("Scale for resistance is not in a valid range."),
        };
    }

    /// <summary>Converts a given integer resistance value into its corresponding resistance scale.</summary>
    /// <param name="range">The resistance value in ohms to be converted.</param>
    /// <returns>The resistance scale corresponding to the given range.</returns>
    public static ResistanceScale GetResistanceScale(double range)
    {
        // Each bound is inclusive, so 1000 Ω maps to the 1 kΩ scale and 1000.1 Ω maps to 10 kΩ.
        // Anything above 10 MΩ falls to the 100 MΩ scale.
        return range switch
        {
            <= 100 => ResistanceScale.Scale100_Ohms,
            <= 1000 => ResistanceScale.Scale1K_Ohms,
            <= 10000 => ResistanceScale.Scale10K_Ohms,
            <= 100000 => ResistanceScale.Scale100k_Ohms,
            <= 1000000 => ResistanceScale.Scale1M_Ohms,
            <= 10000000 => ResistanceScale.Scale10M_Ohms,
            _ => ResistanceScale.Scale100M_Ohms,
        };
    }

    /// <summary>
    /// Frequency scales are whole hertz, e.g. Scale10KHz gives 10000.
    /// </summary>
    public static int GetFrequencyScaleValue(FrequencyScale scale) {
        return scale switch
        {
            FrequencyScale.Scale1Hz => 1,
            FrequencyScale.Scale100Hz => 100,
            FrequencyScale.Scale1KHz => 1000,
            FrequencyScale.Scale10KHz => 10000,
            FrequencyScale.Scale100KHz => 100000,
            FrequencyScale.Scale1MHz => 1000000,
            _ => throw new Exception("Scale for frequency is not in a valid range."),
        };
    }
    /// <summary>Convert the parameterized Frequency scale to the proper hardware scale.</summary>
    /// <param name="frequency">Value to convert into frequency scale.</param>
    /// <returns>FrequencyScale returned by the input frequency scale</returns>
    public static FrequencyScale GetFrequencyScale(int frequency)
    {
        // Obtain and assign the scale
        return frequency switch
        {
            <= 1 => FrequencyScale.Scale1Hz,
            <= 100 => FrequencyScale.Scale100Hz,
            <= 1000 => FrequencyScale.Scale1KHz,
            <= 10000 => FrequencyScale.Scale10KHz,
            <= 100000 => FrequencyScale.Scale100KHz,
            _ => FrequencyScale.Scale1MHz,
        };
    }
}
