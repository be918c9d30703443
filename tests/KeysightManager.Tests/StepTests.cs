/*
 * Runs multimeter measurement steps by name through a Bench and checks what each step reports,
 * which commands it sends, and which variables it saves. Each Bench is built from an optional
 * instrument type and canned readings keyed by configure command. Run takes a step name and a
 * semicolon-separated parameter string, and its result exposes Status and Message. Sent records
 * outgoing commands in order, and Variables holds the values saved through "Save to Variable".
 * Several tests run more than one step on the same Bench, so the later assertions rely on the
 * state left by the earlier runs.
 */
using IDEA.TestExecutive.Core.Enums;

namespace KeysightManager.UnitTests;

public class StepTests
{
    /// <summary>
    /// Shared limits for a 5 V check between 4.9 and 5.1; it ends at "Averages=" so each caller
    /// appends the count and any further parameters.
    /// </summary>
    private const string Limits = "MinValue=4.9;MaxValue=5.1;Averages=";

    [Fact]
    public void VoltageDC_AveragesOnScaleWithResolutionKeyword_SavesOnlyWhenPassed()
    {
        using var bench = new Bench(readings: "CONF:VOLT:DC=5.01,4.99");

        var passed = bench.Run("KS Measure Voltage DC", Limits + "2;MultimeterScale=10;Resolution=1;Save to Variable=V");
        var failed = bench.Run("KS Measure Voltage DC", "MinValue=5.1;MaxValue=6;Averages=1;MultimeterScale=10;Save to Variable=W");

        // The two readings 5.01 and 4.99 average to exactly 5, which is reported as "5 V".
        Assert.Equal((StepExecutionStatus.Passed, "Measured: 5 V, Min: 4.9 V, Max: 5.1 V"), (passed.Status, passed.Message));
        // A minimum of 5.1 is above both canned readings, so this step fails whichever reading it
        // gets.
        Assert.Equal(StepExecutionStatus.Failed, failed.Status);
        // Resolution=1 adds ", SLOW" to the configure command, and without it the command ends in
        // a bare comma. Averages=2 gives two READ? queries and Averages=1 gives one.
        Assert.Equal(["CONF:VOLT:DC 10, SLOW", "READ?", "READ?", "CONF:VOLT:DC 10,", "READ?"], bench.Sent);
        Assert.Equal(5, double.Parse(bench.Variables["V"]), 9);
        // A failed voltage step saves nothing, unlike the resistance step further down.
        Assert.False(bench.Variables.ContainsKey("W"));
    }

    [Fact]
    public void VoltageAC_MeasuresOnTheScaleHoldingTheLimit()
    {
        using var bench = new Bench("_34470A", "CONF:VOLT:AC=230.2");

        var result = bench.Run("KS Measure Voltage AC", "MinValue=220;MaxValue=240;Averages=1;MultimeterScale=300;Save to Variable=AC");

        Assert.Equal((StepExecutionStatus.Passed, "Measured: 230.2 V, Min: 220 V, Max: 240 V"), (result.Status, result.Message));
        // The step asks for scale 300, but for this instrument type the expected command
        // configures range 1000 with resolution 0.1.
        Assert.Equal(["CONF:VOLT:AC 1000, 0.1", "READ?"], bench.Sent);
        Assert.Equal("230.2", bench.Variables["AC"]);
    }

    [Fact]
    public void CurrentDC_ReadsThroughTheDcVoltagePathInAmps()
    {
        using var bench = new Bench("U2741A", "CONF:VOLT:DC=0.0502");

        var result = bench.Run("KS Measure Current DC", "MinValue=0.04;MaxValue=0.06;Averages=1;MultimeterScale=0.1;Save to Variable=I");

        // The current is read on the DC voltage command, and 0.0502 A is shown as 50.2 mA with the
        // limits scaled the same way.
        Assert.Equal((StepExecutionStatus.Passed, "Measured: 50.2 mA, Min: 40 mA, Max: 60 mA"), (result.Status, result.Message));
        Assert.Equal(["CONF:VOLT:DC 0.1, 0.1", "READ?"], bench.Sent);
        Assert.Equal("0.0502", bench.Variables["I"]);
    }

    [Fact]
    public void CurrentDCShunt_DividesTheVoltageByTheShunt()
    {
        using var bench = new Bench(readings: "CONF:VOLT:DC=0.05");

        var result = bench.Run("KS Measure Current DC Shunt", "MinValue=0.45;MaxValue=0.55;Averages=1;ShuntValue=0.1");

        // 0.05 V divided by a 0.1 shunt gives 0.5 A, shown as 500 mA, which lies inside 450 to 550
        // mA.
        Assert.Equal((StepExecutionStatus.Passed, "Measured: 500 mA, Min: 450 mA, Max: 550 mA"), (result.Status, result.Message));
    }

    [Fact]
    public void Resistance_IsSavedEvenWhenItFails()
    {
        using var bench = new Bench("_34470A", "CONF:RES=150");

        var result = bench.Run("KS Measure Resistance", "MinValue=95;MaxValue=105;Averages=1;Save to Variable=R");

        // 150 is outside 95 to 105, yet the value is still saved under R.
        Assert.Equal((StepExecutionStatus.Failed, "Measured: 150 Ohms, Min: 95 Ohms, Max: 105 Ohms"), (result.Status, result.Message));
        Assert.Equal(["CONF:RES 1000, 1E-05", "READ?"], bench.Sent);
        Assert.Equal("150", bench.Variables["R"]);
    }

    [Theory]
    [InlineData("CONF:CONT=0.3", "true", true, StepExecutionStatus.Passed)]
    [InlineData("CONF:CONT=0.3", "false", true, StepExecutionStatus.Failed)]
    [InlineData("CONF:CONT=10", "true", true, StepExecutionStatus.Passed)]
    [InlineData("CONF:CONT=10.01", "true", false, StepExecutionStatus.Failed)]
    [InlineData("", "false", false, StepExecutionStatus.Passed)]
    public void Continuity_PassesWhenTheResultEqualsTheExpectedFlag(string readings, string expected, bool measured, StepExecutionStatus status)
    {
        using var bench = new Bench(readings: readings);

        var result = bench.Run("KS Measure Continuity", $"Averages=1;Continuity={expected}");

        Assert.Equal((status, $"Continuity Measured: {measured}, Expected: {bool.Parse(expected)}"), (result.Status, result.Message));
    }

    [Theory]
    [InlineData("U2741A", "VOLT:RANG:AC:AUTO ON|CONF:FREQ 1000|READ?|VOLT:RANG:AC:AUTO OFF")]
    [InlineData("_34470A", "VOLT:RANG:AC:AUTO ON|CONF:FREQ 1000|READ?|VOLT:RANG:AC:AUTO OFF")]
    [InlineData("EDU34450A", "CONF:FREQ 1000, SLOW|READ?")]
    public void Frequency_SendsEachModelsCommands(string type, string sent)
    {
        using var bench = new Bench(type, "CONF:FREQ=1000.2");

        var result = bench.Run("KS Measure Frequency", "MinValue=990;MaxValue=1010;Averages=1;MultimeterScale=1000");

        Assert.Equal(StepExecutionStatus.Passed, result.Status);
        Assert.Equal(sent.Split('|'), bench.Sent);
    }

    [Fact]
    public void Overload_OfEitherSign_FailsANumericStepWithTheOutOfRangeMessage_AndAutoRangeStillGoesOff()
    {
        // Both steps share the single negative overload reading.
        using var bench = new Bench("U2741A", "CONF:VOLT:DC=-9.9E37");

        var voltage = bench.Run("KS Measure Voltage DC", Limits + "1");
        var frequency = bench.Run("KS Measure Frequency", "MinValue=990;MaxValue=1010;Averages=1");

        Assert.StartsWith("Measure is out of range", voltage.Message);
        Assert.Equal((StepExecutionStatus.Failed, voltage.Message), (frequency.Status, frequency.Message));
        // Auto range is still switched off after the failed frequency step.
        Assert.Equal("VOLT:RANG:AC:AUTO OFF", bench.Sent[^1]);
    }

    [Fact]
    public void ZeroShuntFailsBeforeAnyCommand_ZeroAveragesFailsBeforeAnyReading()
    {
        using var bench = new Bench(readings: "CONF:VOLT:DC=5");

        var shunt = bench.Run("KS Measure Current DC Shunt", Limits + "1;ShuntValue=0");
        Assert.Equal((StepExecutionStatus.Failed, "Shunt value can't be 0"), (shunt.Status, shunt.Message));
        // A zero shunt is rejected before any command is sent.
        Assert.Empty(bench.Sent);

        var averages = bench.Run("KS Measure Voltage DC", Limits + "0");
        Assert.Equal(StepExecutionStatus.Failed, averages.Status);
        Assert.StartsWith("Averages count cannot be zero", averages.Message);
        // Zero averages may still configure the meter, but it never queries a reading.
        Assert.Equal(0, bench.Count("READ?"));
    }

    [Theory]
    [InlineData("true", "5.2 V")]
    [InlineData("false", "5.033 V")]
    public void UseMaxValue_GivesTheLargestReading_OtherwiseTheMean(string useMax, string measured)
    {
        // The largest reading is 5.2, and the mean is 15.1 / 3 = 5.0333, which is reported with
        // three decimals.
        using var bench = new Bench(readings: "CONF:VOLT:DC=4.9,5.2,5.0");

        var result = bench.Run("KS Measure Voltage DC", Limits + $"3;Use Max Value={useMax}");

        Assert.StartsWith($"Measured: {measured},", result.Message);
    }

    [Theory]
    [InlineData("99", false)]
    [InlineData("100", true)]
    public void AverageTime_From100ms_SamplesByTime(string averageTimeMs, bool byTime)
    {
        using var bench = new Bench(readings: "CONF:VOLT:DC=5");

        var result = bench.Run("KS Measure Voltage DC", Limits + $"1;Average Time ms={averageTimeMs}");

        Assert.Equal(StepExecutionStatus.Passed, result.Status);
        // With Averages=1, an average time of 100 ms or more gives several READ? queries, and 99
        // ms gives one.
        Assert.Equal(byTime, bench.Count("READ?") > 1);
    }

    [Fact]
    public void DcVoltageConfig_IsResentOnlyAfterAnotherMeasurementOrAClear()
    {
        // One Bench answers both the DC and AC voltage configurations.
        using var bench = new Bench("_34470A", "CONF:VOLT:DC=5 CONF:VOLT:AC=5");
        const string config = "CONF:VOLT:DC 10, 0.1";
        string step = Limits + "1;MultimeterScale=10";

        bench.Run("KS Measure Voltage DC", step);
        bench.Run("KS Measure Voltage DC", step);
        // A second DC step straight after the first does not resend the configure command.
        Assert.Equal(1, bench.Count(config));

        bench.Run("KS Measure Voltage AC", step);
        bench.Run("KS Measure Voltage DC", step);
        Assert.Equal(2, bench.Count(config));

        // Clearing the device forces the next DC step to configure again.
        bench.Device.Clear();
        bench.Run("KS Measure Voltage DC", step);
        Assert.Equal(3, bench.Count(config));
    }
}
