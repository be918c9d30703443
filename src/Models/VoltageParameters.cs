/*
 * Settings for one voltage measurement. The defaults are one sample, the 100 V scale,
 * KeysightBase's numeric resolution and no speed word.
 */
using KeysightManager.Devices;
using KeysightManager.Enums;

namespace KeysightManager.Models;

public class VoltageParameters
{
    public VoltageParameters()
    {
        Averages = 1;
        // Zero selects count sampling; 100 ms or more switches PerformMeasure to timed sampling.
        AverageTimeMs = 0;
        GetMaxValue = false;
        Scale = VoltageScale.Scale100V;
        VoltageResolution = KeysightBase.VoltageResolution;
        Resolution = Resolution.None;
    }
    public uint Averages { get; set; }
    public uint AverageTimeMs { get; set; }
    public bool GetMaxValue { get; set; }
    public VoltageScale Scale { get; set; }
    public double VoltageResolution { get; set; }
    public Resolution Resolution { get; set; }
}
