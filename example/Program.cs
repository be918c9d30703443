// Does the host's part, and no more: reads a bench file (the nest, the stored device descriptors,
// whether the fixture has an Aquarius board, the steps), opens the multimeters through
// KeysightService, runs each step by its registered name and prints what comes back.
using IDEA.CommonModels.Serialization;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.DB.Models;

using KeysightManager.Services;
using KeysightManager.Settings;
using KeysightManager.Tests;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

JObject bench = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : "example/bench.json"));
int nest = bench.Value<int>("Nest");

var service = new KeysightService();
var errors = new List<string>();
EventHandler report = (_, e) =>
{
    var error = (DeviceErrorEventArgs)e;
    lock (errors)
    {
        errors.Add($"{error.Message}: {error.Exception.Message}");
    }
};
service.OnDeviceOpenError += report;
service.OnDeviceCloseError += report;

var stored = bench["Devices"].ToObject<List<HardwareSerializableDescriptor>>();
service.OpenDevices(stored.Select(device => new KeysightDeviceDescriptor(device)));
// The devices open on their own threads: wait until each enabled one is connected or has failed.
SpinWait.SpinUntil(() => service.DevCollection.Count(device => device.IsConnected) + errors.Count >= stored.Count(device => device.Enabled), 10000);

var serviceManager = new ServiceManager();
serviceManager.RegisterService(service);
var aquarius = new AquariusService();
aquarius.DevCollection[nest] = new Aquarius(Console.Out);
var methods = new KeysightTestMethods
{
    Nest = nest,
    ServiceManager = serviceManager,
    VariableManager = new VariableManager(),
    MuxController = bench.Value<bool>("Aquarius") ? new OwlMuxController(() => aquarius) : null
};

var registrations = methods.GetTestMethodRegistrations().ToDictionary(registration => registration.Name, registration => registration.Method);
foreach (JToken step in bench["Steps"])
{
    string name = step.Value<string>("Method");
    if (!registrations.TryGetValue(name, out var method))
    {
        Console.WriteLine($"{name}: unknown step");
        continue;
    }
    StepExecutionResult result = method(new StepExecutionInput { Parameters = step["Parameters"].ToObject<List<StepParameter>>() });
    Console.WriteLine($"{name}: {result.Status}, {result.Message}");
}

foreach (var (name, value) in methods.VariableManager.Variables)
{
    Console.WriteLine($"Variable {name} = {value}");
}
service.KillDevices();
foreach (string error in errors)
{
    Console.WriteLine($"Device error: {error}");
}
