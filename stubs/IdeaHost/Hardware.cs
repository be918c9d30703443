// Stand-in for the test executive host (IDEA.Hardware): the device and descriptor bases, the
// device service base, and the fixture's Aquarius board, which only prints what it is told.
// Called members only.
using IDEA.CommonModels;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.DB.Models;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;

namespace IDEA.Hardware.Devices
{
    public abstract class Device
    {
        public string Name { get; set; }
        public bool IsConnected { get; protected set; }
        public abstract HardwareDeviceType DeviceType { get; }
    }

    /// <summary>
    /// The fixture's Aquarius board on one nest; writes each switching it is told to do.
    /// </summary>
    public class Aquarius(TextWriter output)
    {
        public Owl Owl { get; } = new(output);

        public void SetOutput(AquariusOutputProperties properties) =>
            output.WriteLine($"Aquarius: output {properties.Output} {(properties.State ? "on" : "off")}, delay {properties.Delay} ms");
    }

    /// <summary>
    /// The Owl relay board behind the Aquarius; Address selects the board.
    /// </summary>
    public class Owl(TextWriter output)
    {
        public int Address { get; set; }

        public void CloseRelay(int channel) => output.WriteLine($"Owl {Address}: close relay {channel}");

        public void OpenAllRelays() => output.WriteLine($"Owl {Address}: open all relays");
    }
}

namespace IDEA.Hardware.Descriptors
{
    public abstract class EditableHardwareDescriptorBase<TConnection>
    {
        /// <summary>
        /// A new descriptor; the device type is the host's concern.
        /// </summary>
        protected EditableHardwareDescriptorBase(HardwareDeviceType deviceType)
        {
        }

        /// <summary>
        /// Takes the stored settings, then lets the descriptor read its own data.
        /// </summary>
        protected EditableHardwareDescriptorBase(IHardwareSerializableDescriptor descriptor)
        {
            Id = descriptor.Id;
            Name = descriptor.Name;
            Enabled = descriptor.Enabled;
            Connection = descriptor.Connection.ToObject<TConnection>();
            Data = new Dictionary<string, object>(descriptor.Data);
            UpdateEditableData();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public TConnection Connection { get; set; }
        public Dictionary<string, object> Data { get; } = new();

        /// <summary>
        /// Converts the stored node to T; a missing key throws.
        /// </summary>
        public T GetDataValue<T>(string key) => JToken.FromObject(Data[key]).ToObject<T>();

        public void SetDataValue(string key, object value) => Data[key] = value;

        public virtual void UpdateEditableData()
        {
        }

        public virtual void UpdateSerializableData()
        {
        }
    }
}

namespace IDEA.Hardware.Services
{
    public abstract class DeviceService<TDevice, TDescriptor>
    {
        public abstract event EventHandler OnDeviceConnected;
        public abstract event EventHandler OnDeviceOpenError;
        public abstract event EventHandler OnDeviceCloseError;
        public abstract event EventHandler OnDeviceDisconnected;

        public abstract HardwareDeviceType DeviceType { get; }

        public List<TDevice> DevCollection { get; } = new();

        protected abstract TDevice OpenDevice(TDescriptor descriptor);

        protected abstract void KillDevice(TDevice device);

        /// <summary>
        /// The host's call: opens each descriptor into DevCollection.
        /// </summary>
        public void OpenDevices(IEnumerable<TDescriptor> descriptors)
        {
            foreach (var descriptor in descriptors)
            {
                DevCollection.Add(OpenDevice(descriptor));
            }
        }

        /// <summary>
        /// The host's call: kills every device and empties DevCollection.
        /// </summary>
        public void KillDevices()
        {
            foreach (var device in DevCollection)
            {
                KillDevice(device);
            }
            DevCollection.Clear();
        }
    }

    public class DeviceOpenedEventArgs(Device device) : EventArgs
    {
        public Device Device { get; } = device;
    }

    public class DeviceErrorEventArgs(string message, Exception exception, Device device) : EventArgs
    {
        public string Message { get; } = message;
        public Exception Exception { get; } = exception;
        public Device Device { get; } = device;
    }

    /// <summary>
    /// The Aquarius boards of the fixture, by nest.
    /// </summary>
    public class AquariusService
    {
        public Dictionary<int, Aquarius> DevCollection { get; } = new();
    }
}
