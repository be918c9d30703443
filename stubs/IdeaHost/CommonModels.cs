// Stand-in for the test executive host (IDEA.CommonModels): the device types and the stored
// device settings that the plug-in reads. Called members only.
using Newtonsoft.Json.Linq;

using System.Collections.Generic;

namespace IDEA.CommonModels
{
    public enum HardwareDeviceType
    {
        Multimeter,
        Keysight
    }
}

namespace IDEA.CommonModels.Connection
{
    /// <summary>
    /// A device's VISA connection; SerialNumber holds the VISA resource name.
    /// </summary>
    public class VisaConnectionDescriptor
    {
        public string SerialNumber { get; set; }
    }
}

namespace IDEA.CommonModels.Interfaces
{
    /// <summary>
    /// A device's settings as the host stores them.
    /// </summary>
    public interface IHardwareSerializableDescriptor
    {
        int Id { get; }
        string Name { get; }
        bool Enabled { get; }
        JObject Connection { get; }
        Dictionary<string, object> Data { get; }
    }
}

namespace IDEA.CommonModels.Serialization
{
    /// <summary>
    /// Stored device settings, read from JSON with Newtonsoft; a nested object in Data stays a
    /// JToken.
    /// </summary>
    public class HardwareSerializableDescriptor : IDEA.CommonModels.Interfaces.IHardwareSerializableDescriptor
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public JObject Connection { get; set; }
        public Dictionary<string, object> Data { get; set; } = new();
    }
}
