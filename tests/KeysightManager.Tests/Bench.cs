/*
 * Builds one fixture per test and keeps what it observed: the commands the simulator took, the
 * open events and errors, the Aquarius switching written into a StringWriter, and the step
 * variables. The constructor starts the simulator first so that the stored descriptor can point at
 * its port. It then waits for the open and wires the test methods to nest 1. Dispose kills the
 * devices, then stops the simulator.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

using IDEA.CommonModels.Serialization;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.DB.Models;

using KeysightManager.Services;
using KeysightManager.Settings;
using KeysightManager.Tests;

using Newtonsoft.Json.Linq;

using Simulation;

namespace KeysightManager.UnitTests;

/// <summary>
/// Joins the plug-in as the host does: a simulated multimeter in-process, a stored descriptor
/// opened through KeysightService, the service registered, and the steps run by their names.
/// </summary>
internal sealed class Bench : IDisposable
{
    /// <summary>
    /// Step parameters that route a measurement. Input gives each of them the same Data (Channel 7,
    /// Owl ID 2, Delay 0), with Output 5 for GND and 4 for every other name. ShuntInput and GND
    /// come out with empty values.
    /// </summary>
    public const string Route = "Channel=DMM;Pause=0;ShuntInput=;GND=";

    /// <summary>
    /// Readings are space-separated arguments in the simulator's form, e.g. "CONF:VOLT:DC=5
    /// CONF:CURR:DC=1.5". pointsNowhere aims the descriptor at a port with no listener, so the
    /// connection is refused.
    /// </summary>
    public Bench(string type = "EDU34450A", string readings = "", string overrides = null, bool enabled = true, bool pointsNowhere = false, bool mux = false)
    {
        Meter = new SimulatedMultimeter(0, SimulatedMultimeter.ParseReadings(readings.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        Service.OnDeviceConnected += (_, _) => Opened++;
        Service.OnDeviceOpenError += (_, e) => Errors.Enqueue((DeviceErrorEventArgs)e);
        Service.OpenDevices([new KeysightDeviceDescriptor(Stored(type, overrides, enabled, pointsNowhere ? ClosedPort() : Meter.Port))]);
        if (enabled)
        {
            // && binds before ||. This waits up to 5 s until the device is connected and the
            // simulator has taken the open's two commands, or until an open error has arrived. A
            // disabled device is not waited for.
            SpinWait.SpinUntil(() => Device.IsConnected && Meter.Commands.Length >= 2 || !Errors.IsEmpty, 5000);
        }
        var services = new ServiceManager();
        services.RegisterService(Service);
        var aquarius = new AquariusService();
        // Keyed by the same nest as Methods.Nest. The board writes into Aquarius, which Switched
        // splits into lines.
        aquarius.DevCollection[1] = new Aquarius(Aquarius);
        Methods = new KeysightTestMethods
        {
            Nest = 1,
            ServiceManager = services,
            VariableManager = new VariableManager(),
            MuxController = mux ? new OwlMuxController(() => aquarius) : null
        };
    }

    public SimulatedMultimeter Meter { get; }
    public KeysightService Service { get; } = new();
    public KeysightTestMethods Methods { get; }
    /// <summary>
    /// Opens the service started; it raises OnDeviceConnected as it starts one.
    /// </summary>
    public int Opened { get; private set; }
    public ConcurrentQueue<DeviceErrorEventArgs> Errors { get; } = new();
    public StringWriter Aquarius { get; } = new();
    public Devices.KeysightBase Device => Service.DevCollection[0];
    public Dictionary<string, string> Variables => Methods.VariableManager.Variables;

    /// <summary>
    /// What the steps sent after the open's reset and clear; a write has no reply, so this waits
    /// until the simulator has taken them all.
    /// </summary>
    public string[] Sent
    {
        // Takes snapshots 20 ms apart until two in a row have the same count, then drops the first
        // two commands. It therefore expects the open to have sent at least two.
        get
        {
            string[] commands;
            do
            {
                commands = Meter.Commands;
                Thread.Sleep(20);
            }
            while (commands.Length != Meter.Commands.Length);
            return commands[2..];
        }
    }

    public string[] Switched => Aquarius.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Id and Name are fixed. The resource is a raw-socket VISA name on loopback. Overrides, when
    /// given, are parsed as JSON and stored under "commandOverrides" beside "Type".
    /// </summary>
    public static HardwareSerializableDescriptor Stored(string type, string overrides = null, bool enabled = true, int port = 5025) => new()
    {
        Id = 7,
        Name = "DMM",
        Enabled = enabled,
        Connection = JObject.FromObject(new { SerialNumber = $"TCPIP0::127.0.0.1::{port}::SOCKET" }),
        Data = overrides is null ? new() { ["Type"] = type } : new() { ["Type"] = type, ["commandOverrides"] = JToken.Parse(overrides) }
    };

    /// <summary>
    /// Splits "A=1;B=2" into parameters named A and B with the text values "1" and "2". Every entry
    /// must contain '='.
    /// </summary>
    public static StepExecutionInput Input(string parameters) => new()
    {
        Parameters = parameters.Split(';').Select(pair => pair.Split('=')).Select(pair => new StepParameter
        {
            Name = pair[0],
            Value = pair[1],
            Data = new() { ["Channel"] = 7, ["Owl ID"] = 2, ["Output"] = pair[0] == "GND" ? 5 : 4, ["Delay"] = 0 }
        }).ToList()
    };

    /// <summary>
    /// Runs a step through its registration, as the host finds it.
    /// </summary>
    public StepExecutionResult Run(string step, string parameters) =>
        Methods.GetTestMethodRegistrations().Single(registration => registration.Name == step).Method(Input(parameters));

    /// <summary>
    /// Counts exact, case-sensitive matches among the commands the steps sent.
    /// </summary>
    public int Count(string command) => Sent.Count(sent => sent == command);

    public void Dispose()
    {
        Service.KillDevices();
        Meter.Dispose();
    }

    /// <summary>
    /// Binds a free loopback port and releases it at once, leaving a port number with no listener
    /// for pointsNowhere.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
