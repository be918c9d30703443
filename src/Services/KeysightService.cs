/*
 * Builds and manages Keysight multimeter devices for the device framework and exposes their
 * measurements by collection index. OpenDevice turns a descriptor into a concrete device, names
 * it, applies its command overrides and, if the descriptor is enabled, opens it on a background
 * thread. KillDevice closes a device and reports failures through an event instead of throwing.
 * Each Measure method first checks through ValidateDevice that the index exists in the base
 * class's DevCollection and that the device reports IsConnected, then forwards the call to the
 * device. The KeysightLockService property hands out the process-wide singleton whose LockObject
 * callers lock to serialize access to the instrument.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.CommonModels.Serialization;
using IDEA.Extensions;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Descriptors;
using IDEA.Hardware.Services;
using IDEA.Utilities;
using KeysightManager.Devices;
using KeysightManager.Enums;
using KeysightManager.Models;
using KeysightManager.Settings;
using Serilog;
using System;
using System.Linq;
using System.Threading;

namespace KeysightManager.Services
{
    public class KeysightService : DeviceService<KeysightBase, KeysightDeviceDescriptor>
    {
        #region Fields

        /// <summary>
        /// Holds only the most recently started open thread; each enabled OpenDevice call replaces
        /// the reference.
        /// </summary>
        private Thread _thread;

        #endregion

        #region Events

        public override event EventHandler OnDeviceConnected;
        public override event EventHandler OnDeviceOpenError;
        public override event EventHandler OnDeviceCloseError;
        /// <summary>
        /// The empty accessors discard every subscription, so this service never raises a
        /// disconnect event.
        /// </summary>
        public override event EventHandler OnDeviceDisconnected { add { } remove { } }

        #endregion

        #region Properties

        public override HardwareDeviceType DeviceType => HardwareDeviceType.Keysight;

        /// <summary>
        /// Defaults to the shared singleton, so every KeysightService instance hands out the same
        /// LockObject, and callers that lock it exclude one another across instances.
        /// </summary>
        public KeysightLockService KeysightLockService { get; private set; } = KeysightLockService.Instance;

        #endregion

        /// <summary>
        /// Generate a Keysight object.
        /// </summary>
        /// <returns>The concrete Keysight device instance</returns>
        /// <exception cref="NotSupportedException"></exception>
        protected virtual KeysightBase CreateDevice(KeysightType type) => type switch
        {
            KeysightType.U2741A => new KeysightU2741A(),
            KeysightType.EDU34450A => new KeysightEDU33450A(),
            KeysightType._34470A => new Keysight34470A(),
            _ => throw new NotSupportedException($"Keysight device type '{type}' is not recognized")
        };

        protected override KeysightBase OpenDevice(KeysightDeviceDescriptor descriptor)
        {
            if (descriptor is null)
            {
                throw new InvalidOperationException("Keysight descriptor is null");
            }

            KeysightType type = descriptor.KeysightType;
            // Rejects unsupported types before anything is logged or built, with a message naming
            // the descriptor's type; these three values are also the only ones CreateDevice maps.
            if (type != KeysightType.EDU34450A && type != KeysightType.U2741A && type != KeysightType._34470A)
            {
                throw new NotSupportedException($"Keysight device type '{descriptor.KeysightType}' is not recognized");
            }

            Log.Verbose("Opening keysight device with descriptor: {@Desc}", descriptor);

            KeysightBase keysight = CreateDevice(descriptor.KeysightType);

            #region Setting Parameters

            // A null descriptor name falls back to the literal "Multimeter".
            keysight.Name = descriptor.Name ?? "Multimeter";
            keysight.ConfigureCommandOverrides(descriptor.CommandOverrides);

            #endregion

            // A disabled descriptor still yields a named and configured device, but that device is
            // never opened and no connected event is raised, so ValidateDevice rejects
            // measurements on it while IsConnected stays false.
            if (descriptor.Enabled)
            {
                // Opening runs on a background thread, so this method returns before the
                // connection is made; measurements fail in ValidateDevice until IsConnected
                // becomes true. A failed open is reported from that thread.
                _thread = new Thread(() =>
                {
                    try
                    {
                        keysight.Open(descriptor.Connection.SerialNumber, 10, true);
                    }
                    catch (Exception ex)
                    {
                        OnDeviceOpenError?.Invoke(this, new DeviceErrorEventArgs("Keysight open device error", ex, null));
                        Log.Error(ex,
                            "Could not open multimeter with SN: '{SerialNumber}'.",
                            descriptor.Connection.SerialNumber);
                    }
                });
                _thread.Start();
                // Raised right after the thread starts, not after Open succeeds, so handlers
                // receive a device that may still be connecting or may be about to fail.
                OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(keysight));
            }
            Log.Verbose("Returning keysight device: {Device}", keysight);
            return keysight;
        }

        protected override void KillDevice(KeysightBase device)
        {
            // A null device returns at once without closing anything or raising any event.
            if (device is null) return;

            try
            {
                device.Close();
            }
            catch (Exception ex)
            {
                // Close failures are caught and reported through OnDeviceCloseError plus a log
                // entry keyed by the device's KeyID, so KillDevice itself does not throw when
                // Close fails.
                OnDeviceCloseError?.Invoke(this, new DeviceErrorEventArgs("Keysight close device error", ex, null));
                Log.Error(ex, "Could not close multimeter with SN: '{SerialNumber}'.", device.KeyID);
            }
        }

        private void ValidateDevice(int devIdx)
        {
            // Only the upper bound is checked here; for example, index 2 with a one-device
            // collection throws, and the message includes the count.
            if (devIdx >= DevCollection.Count) throw new IndexOutOfRangeException($"Keysight index {devIdx} is out of range from the device collection. Col count: {DevCollection.Count}");
            // Connection is checked on every call because opening is asynchronous; a device that
            // is still opening or that failed to open throws here.
            if (!DevCollection[devIdx].IsConnected) throw new InvalidOperationException($"Keysight at index {devIdx} is not connected.");
        }

        public double MeasureVoltageDC(int devIdx, VoltageParameters voltageParameters)
        {
            ValidateDevice(devIdx);
            return DevCollection[devIdx].MeasureVoltageDC(voltageParameters);
        }

        public double MeasureVoltageAC(int devIdx, VoltageParameters voltageParameters)
        {
            ValidateDevice(devIdx);
            return DevCollection[devIdx].MeasureVoltageAC(voltageParameters);
        }

        public double MeasureResistance(int devIdx, ResistanceScale scale, uint averages)
        {
            ValidateDevice(devIdx);
            return DevCollection[devIdx].MeasureResistance(scale, averages);
        }

        public bool MeasureContinuity(int devIdx, uint averages)
        {
            ValidateDevice(devIdx);
            return DevCollection[devIdx].MeasureContinuity(averages);
        }

        public double MeasureCurrentDC(int devIdx, CurrentScale scale, uint averages)
        {
            ValidateDevice(devIdx);
            return DevCollection[devIdx].MeasureCurrentDC(scale, averages);
        }

        public double MeasureCurrentAC(int devIdx, CurrentScale scale, uint averages)
        {
            ValidateDevice(devIdx);
            return DevCollection[devIdx].MeasureCurrentAC(scale, averages);
        }

        public double MeasureFrequency(int devIdx, FrequencyScale scale, uint averages)
        {
            ValidateDevice(devIdx);
            // Frequency is always taken at Resolution.Slow; callers of this service cannot choose
            // the resolution.
            return DevCollection[devIdx].MeasureFrequency(scale, averages, Resolution.Slow);
        }
    }
}
