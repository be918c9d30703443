using IDEA.CommonModels;

using KeysightManager.Enums;

namespace KeysightManager.Devices;
/// <summary>
/// Uses the base behaviour unchanged, including the numeric DC voltage resolution.
/// </summary>
public class KeysightU2741A : KeysightBase
{

    public override HardwareDeviceType DeviceType => HardwareDeviceType.Multimeter;

    public KeysightU2741A() : base(){
        KeysightType = KeysightType.U2741A;
    }
    // There are no overrides to KeysightBase for this device.
}
