/*
 * Exercises the plug-in through Bench. It covers opening a stored model with command overrides,
 * routing by index, and the failure of unconnected devices. It also covers the descriptor's
 * loading, saving and checking of overrides, the Owl and Aquarius switching around each step, and
 * the inclusive upper bounds of the scale formatters. Expectations are read from what the
 * simulator received, the text the Aquarius stub wrote, and each step's status and message.
 */
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Enums;

using KeysightManager.Enums;
using KeysightManager.Helpers;
using KeysightManager.Models;
using KeysightManager.Services;
using KeysightManager.Settings;

using Newtonsoft.Json.Linq;

namespace KeysightManager.UnitTests;

public class DeviceTests
{
    [Fact]
    public void Service_OpensTheStoredModelWithItsOverrides_AndRoutesByIndex()
    {
        // The simulator answers each READ? with the reading listed under the last CONF word, so
        // 1.5 comes from CONF:CURR:DC and 0.25 from CONF:CURR:AC.
        using var bench = new Bench(readings: "CONF:CURR:DC=1.5 CONF:CURR:AC=0.25", overrides: """{"Reset":"SYST:PRES"}""");

        Assert.Equal(KeysightType.EDU34450A, bench.Device.KeysightType);
        // The Reset override replaces the open's first command, and *CLS still follows it.
        Assert.Equal(["SYST:PRES", "*CLS"], bench.Meter.Commands);
        Assert.Equal(1.5, bench.Service.MeasureCurrentDC(0, CurrentScale.Scale2A, 1));
        Assert.Equal(0.25, bench.Service.MeasureCurrentAC(0, CurrentScale.Scale1A, 1));
        // For this model Scale2A is expected to configure a 3 A range with FAST, while the AC call
        // is expected to send its scale as a bare 1.
        Assert.Equal(["CONF:CURR:DC 3A, FAST", "READ?", "CONF:CURR:AC 1", "READ?"], bench.Sent);
        // Only one descriptor was opened, so index 1 is past the end of DevCollection.
        Assert.Throws<IndexOutOfRangeException>(() => bench.Service.MeasureCurrentDC(1, CurrentScale.Scale1A, 1));
    }

    [Fact]
    public void Overrides_AreFixedOnceASessionHasStarted()
    {
        // Not in a using block: the device is kept after Dispose has killed its session and
        // emptied the collection.
        var bench = new Bench();
        var device = bench.Device;
        bench.Dispose();

        Assert.False(device.IsConnected);
        Assert.Throws<InvalidOperationException>(() => device.ConfigureCommandOverrides([]));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 1)]
    public void AnUnopenedDevice_IsNotConnected_AndFailsTheStep(bool enabled, int opens)
    {
        // Disabled: no open event and no error are expected. Enabled with nothing listening: one
        // open event and one open error. Either way, index 0 holds a device that is not connected.
        using var bench = new Bench(enabled: enabled, pointsNowhere: true);

        var result = bench.Run("KS Measure Voltage DC", "MinValue=0;MaxValue=1;Averages=1");

        Assert.Equal((opens, opens), (bench.Opened, bench.Errors.Count));
        Assert.False(bench.Device.IsConnected);
        Assert.Equal((StepExecutionStatus.Failed, "Keysight at index 0 is not connected."), (result.Status, result.Message));
    }

    [Fact]
    public void Descriptor_LoadsAndSavesTypeAndOverrides_RemovingAnEmptyNode()
    {
        // The stored overrides JSON is expected to be read into CommandOverrides when the
        // descriptor is built.
        var descriptor = new KeysightDeviceDescriptor(Bench.Stored("_34470A", """{"ConfigureResistance":"CONF:FRES"}"""));

        Assert.Equal(KeysightType._34470A, descriptor.KeysightType);
        Assert.Equal("CONF:FRES", descriptor.CommandOverrides["ConfigureResistance"]);

        descriptor.KeysightType = KeysightType.U2741A;
        descriptor.CommandOverrides["Reset"] = "SYST:PRES";
        // Writing back is expected to store the new type and an overrides object in Data.
        descriptor.UpdateSerializableData();
        Assert.Equal(KeysightType.U2741A, descriptor.GetDataValue<KeysightType>("Type"));
        Assert.Equal("SYST:PRES", descriptor.GetDataValue<JObject>("commandOverrides").Value<string>("Reset"));

        descriptor.CommandOverrides.Clear();
        // An empty override set is expected to remove the key rather than store an empty object.
        descriptor.UpdateSerializableData();
        Assert.False(descriptor.Data.ContainsKey("commandOverrides"));

        // A key that differs only in case is expected to be rejected on save as well as on load.
        descriptor.CommandOverrides["reset"] = "*RST";
        Assert.Throws<ArgumentException>(descriptor.UpdateSerializableData);
    }

    [Theory]
    [InlineData("""{"reset":"*RST"}""")]
    [InlineData("""{"Reset":" "}""")]
    [InlineData("""{"Reset":"*RST\r"}""")]
    [InlineData("""{"Reset":"*RST\n"}""")]
    [InlineData("""{"Reset":"*R\u0000ST"}""")]
    [InlineData("""{"Reset":5}""")]
    [InlineData("""["*RST"]""")]
    public void Descriptor_RejectsABadOverride(string overrides)
    {
        Assert.Throws<ArgumentException>(() => new KeysightDeviceDescriptor(Bench.Stored("U2741A", overrides)));
    }

    [Fact]
    public void Mux_RoutesAnyStepThroughTheOwlRelay()
    {
        // 5 lies between MinValue 4 and MaxValue 6, so the step passes. Owl ID 2 and Channel 7
        // come from the Data that Bench.Input gives every parameter.
        using var bench = new Bench(readings: "CONF:VOLT:AC=5", mux: true);

        var result = bench.Run("KS Measure Voltage AC", "MinValue=4;MaxValue=6;Averages=1;" + Bench.Route);

        Assert.Equal(StepExecutionStatus.Passed, result.Status);
        Assert.Equal(["Owl 2: close relay 7", "Owl 2: open all relays"], bench.Switched);
    }

    [Fact]
    public void Mux_SwitchesShuntAndGroundAroundTheRelayForDcCurrent()
    {
        using var bench = new Bench(readings: "CONF:VOLT:DC=0.05", mux: true);

        // The reading comes from CONF:VOLT:DC. Outputs 4 and 5 are the Data of ShuntInput and GND.
        // The shunt output is expected on and ground off before the relay closes, and the reverse
        // after it opens.
        var result = bench.Run("KS Measure Current DC", "MinValue=0;MaxValue=1;Averages=1;" + Bench.Route);

        Assert.Equal(StepExecutionStatus.Passed, result.Status);
        Assert.Equal(
        [
            "Aquarius: output 4 on, delay 0 ms",
            "Aquarius: output 5 off, delay 0 ms",
            "Owl 2: close relay 7",
            "Owl 2: open all relays",
            "Aquarius: output 5 on, delay 0 ms",
            "Aquarius: output 4 off, delay 0 ms"
        ], bench.Switched);
    }

    [Fact]
    public void Mux_OpensTheRelayAgainWhenAnyStepFailsAfterRouting()
    {
        // The open fails, so every step is expected to fail after routing and still open the relay
        // again.
        using var bench = new Bench(pointsNowhere: true, mux: true);

        foreach (var registration in bench.Methods.GetTestMethodRegistrations())
        {
            // ShuntValue and Continuity are included so that any step that reads them finds them.
            var result = registration.Method(Bench.Input("MinValue=0;MaxValue=1;Averages=1;ShuntValue=1;Continuity=true;" + Bench.Route));
            Assert.Equal((StepExecutionStatus.Failed, "Keysight at index 0 is not connected."), (result.Status, result.Message));
        }

        // Seven open-all lines are expected in all, across every registration run above.
        Assert.Equal(7, bench.Switched.Count(line => line == "Owl 2: open all relays"));
    }

    [Fact]
    public void Mux_DisconnectWithoutConnectThrows()
    {
        // This controller has never connected, and its AquariusService holds no board.
        var mux = new OwlMuxController(() => new AquariusService());

        Assert.Throws<InvalidOperationException>(() =>
            mux.Disconnect(new MultimeterMuxContext(1, Bench.Input(Bench.Route), MultimeterMeasurementKind.VoltageDC)));
    }

    /// <summary>
    /// A range equal to a scale's limit stays in that scale, and anything above it moves up: 0.1
    /// gives 100 mV, while 0.1001 gives 1 V.
    /// </summary>
    [Theory]
    [InlineData(0.1, VoltageScale.Scale100mV)]
    [InlineData(0.1001, VoltageScale.Scale1V)]
    [InlineData(100, VoltageScale.Scale100V)]
    [InlineData(100.1, VoltageScale.Scale1000V)]
    public void VoltageScale_BoundsAreInclusive(double range, VoltageScale scale) =>
        Assert.Equal(scale, KeysightScalesFormatter.GetVoltageScale(range));

    /// <summary>
    /// 1000 stays in the 1 kΩ scale while 1000.1 needs 10 kΩ; likewise 10,000,000 is the top of the
    /// 10 MΩ scale.
    /// </summary>
    [Theory]
    [InlineData(1000, ResistanceScale.Scale1K_Ohms)]
    [InlineData(1000.1, ResistanceScale.Scale10K_Ohms)]
    [InlineData(10000000, ResistanceScale.Scale10M_Ohms)]
    [InlineData(10000001, ResistanceScale.Scale100M_Ohms)]
    public void ResistanceScale_BoundsAreInclusive(double range, ResistanceScale scale) =>
        Assert.Equal(scale, KeysightScalesFormatter.GetResistanceScale(range));

    /// <summary>
    /// Integer frequencies: 1 has its own scale, 2 goes straight to the 100 Hz scale, and 100001
    /// moves from 100 kHz to 1 MHz.
    /// </summary>
    [Theory]
    [InlineData(1, FrequencyScale.Scale1Hz)]
    [InlineData(2, FrequencyScale.Scale100Hz)]
    [InlineData(100000, FrequencyScale.Scale100KHz)]
    [InlineData(100001, FrequencyScale.Scale1MHz)]
    public void FrequencyScale_BoundsAreInclusive(int frequency, FrequencyScale scale) =>
        Assert.Equal(scale, KeysightScalesFormatter.GetFrequencyScale(frequency));
}
