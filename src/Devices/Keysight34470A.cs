using Ivi.Visa.Interop;

using IDEA.CommonModels;

using KeysightManager.Enums;

using Serilog;


namespace KeysightManager.Devices;
/// <summary>
/// Uses the base DC voltage command with a numeric resolution and the default command set.
/// </summary>
public class Keysight34470A : KeysightBase
{

    public override HardwareDeviceType DeviceType => HardwareDeviceType.Multimeter;

    public Keysight34470A() : base(){
        KeysightType = KeysightType._34470A;
    }
    // There are no overrides to KeysightBase for this device.
}
