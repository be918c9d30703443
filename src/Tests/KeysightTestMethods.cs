/*
 * Provides the test-executive steps that take multimeter readings through the registered
 * KeysightService and turn them into pass or fail step results. Each step reads its step
 * parameters and looks up the service. Inside a lock on the shared KeysightLockService.LockObject,
 * it connects the optional mux route, measures on device index 0, and disconnects in a finally
 * block so the route is released even when the measurement throws. Numeric steps compare the
 * reading with MinValue and MaxValue through RangeUtils.IsInRange, may store it through
 * SaveVariable, and report it with CreateNumericResult. Any exception, from parameter parsing to
 * the instrument, becomes a failed result carrying the exception message.
 */
using IDEA.Extensions;
using IDEA.TestExecutive.Core.Enums;
using IDEA.TestExecutive.Core.Extensions;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.DB.Models;
using IDEA.Utilities;
using KeysightManager.Devices;
using KeysightManager.Enums;
using KeysightManager.Helpers;
using KeysightManager.Interfaces;
using KeysightManager.Models;
using KeysightManager.Services;
using System;
using System.Collections.Generic;

namespace KeysightManager.Tests
{
    public class KeysightTestMethods : TestMethodPackageBase, IExplicitTestMethods
    {
        /// <summary>
        /// A missing scale parameter selects Scale100V. Otherwise the text is parsed as a double
        /// and KeysightScalesFormatter picks the scale, so text that does not parse throws out of
        /// the calling step.
        /// </summary>
        private static VoltageScale GetVoltageScale(StepParameter parameter) => parameter == null
        ? VoltageScale.Scale100V
        : KeysightScalesFormatter.GetVoltageScale(parameter.Value.Parse<double>());

        /// <summary>
        /// A missing parameter falls back to the 1 kOhm scale; a present value is parsed as a
        /// double and mapped by KeysightScalesFormatter.
        /// </summary>
        private static ResistanceScale GetResistanceScale(StepParameter parameter) => parameter == null
            ? ResistanceScale.Scale1K_Ohms
            : KeysightScalesFormatter.GetResistanceScale(parameter.Value.Parse<double>());

        /// <summary>
        /// Frequency scale values are parsed as int rather than double before mapping; a missing
        /// parameter gives Scale1KHz.
        /// </summary>
        private static FrequencyScale GetFrequencyScale(StepParameter parameter) => parameter == null
            ? FrequencyScale.Scale1KHz
            : KeysightScalesFormatter.GetFrequencyScale(parameter.Value.Parse<int>());

        /// <summary>
        /// The parsed byte is cast straight to Resolution, and C# performs no range check on that
        /// cast, so a byte with no named member is passed on as that numeric value.
        /// </summary>
        private static Resolution GetResolution(StepParameter parameter) => parameter == null
            ? Resolution.None
            : (Resolution)parameter.Value.Parse<byte>();

        /// <summary>
        /// Sets only scale, averages, voltage resolution and digitizer resolution, leaving
        /// AverageTimeMs and GetMaxValue at the VoltageParameters defaults; the AC voltage and DC
        /// current steps use it.
        /// </summary>
        private static VoltageParameters CreateVoltageParameters(StepParameter scale, uint averages, double voltageResolution, StepParameter resolution) => new()
        {
            Scale = GetVoltageScale(scale),
            Averages = averages,
            VoltageResolution = voltageResolution,
            Resolution = GetResolution(resolution)
        };

        private static VoltageParameters CreateSampledVoltageParameters(
            StepParameter scale,
            uint averages,
            double voltageResolution,
            StepParameter getMaxValue,
            StepParameter averageTimeMs,
            StepParameter resolution)
        {
            var voltageScale = GetVoltageScale(scale);
            // Max-value capture is off unless the parameter is present and parses as true.
            var useMaxValue = getMaxValue != null && getMaxValue.Value.Parse<bool>();
            // A missing Average Time ms gives 0 milliseconds.
            var averageTime = averageTimeMs == null ? 0u : averageTimeMs.Value.Parse<uint>();
            var digitizerResolution = GetResolution(resolution);

            return new VoltageParameters
            {
                Scale = voltageScale,
                Averages = averages,
                AverageTimeMs = averageTime,
                GetMaxValue = useMaxValue,
                VoltageResolution = voltageResolution,
                Resolution = digitizerResolution
            };
        }

        /// <summary>
        /// Formats the reading and both limits with the same unit through ToEngineering, so the
        /// report shows all three values in the step's unit.
        /// </summary>
        private static StepExecutionResult CreateNumericResult(
            bool passed,
            double measure,
            double min,
            double max,
            string units) =>
            StepExecutionResult.CreateAutoResult(
                passed,
                $"Measured: {measure.ToEngineering(units)}, " +
                $"Min: {min.ToEngineering(units)}, " +
                $"Max: {max.ToEngineering(units)}");

        /// <summary>
        /// Optional; when it is null, every step skips Connect and Disconnect and measures without
        /// any routing.
        /// </summary>
        public IMultimeterMuxController MuxController { get; set; }

        public override TestPackageDescriptor GetTestMethodPackageDescriptor() =>
            new(typeof(KeysightTestMethods), this);

        /// <summary>
        /// Each yielded registration pairs a step name with the method that runs it; the sequence
        /// is produced lazily as it is enumerated.
        /// </summary>
        public IEnumerable<TestMethodRegistration> GetTestMethodRegistrations()
        {
            yield return new TestMethodRegistration("KS Measure Continuity", KSMeasureContinuity);
            yield return new TestMethodRegistration("KS Measure Current DC", KSMeasureCurrentDC);
            yield return new TestMethodRegistration("KS Measure Current DC Shunt", KSMeasureCurrentDCShunt);
            yield return new TestMethodRegistration("KS Measure Frequency", KSMeasureFrequency);
            yield return new TestMethodRegistration("KS Measure Resistance", KSMeasureResistance);
            yield return new TestMethodRegistration("KS Measure Voltage AC", KSMeasureVoltageAC);
            yield return new TestMethodRegistration("KS Measure Voltage DC", KSMeasureVoltageDC);
        }

        public StepExecutionResult KSMeasureContinuity(StepExecutionInput paramList)
        {
            try
            {
                // Copied to a local, so Connect and Disconnect in this step use the same
                // controller even if the property is replaced while the step runs.
                IMultimeterMuxController muxController = MuxController;
                // The context is created once and passed to both Connect and Disconnect, so both
                // calls describe the same route.
                MultimeterMuxContext muxContext = new(Nest, paramList, MultimeterMeasurementKind.Continuity);

                uint averages = paramList.GetStepParameterValue<uint>("Averages", true);
                // The expected state is compared for equality, so a step that expects false passes
                // when no continuity is measured.
                bool expectedContinuity = paramList.GetStepParameterValue<bool>("Continuity", true);

                KeysightService keysight = ServiceManager.GetRegisteredService<KeysightService>();

                // Every step locks the same singleton object, so mux routing and measurements from
                // concurrent steps never interleave on the instrument.
                lock (keysight.KeysightLockService.LockObject)
                {
                    // Connect happens inside the lock, so the route is set only while this step
                    // owns the instrument.
                    muxController?.Connect(muxContext);
                    bool continuity;
                    try
                    {
                        // Index 0 means every step uses the first device in the service's
                        // collection.
                        continuity = keysight.MeasureContinuity(0, averages);
                    }
                    finally
                    {
                        // Runs even when the measurement throws; the exception then reaches the
                        // outer catch as a failed result after the route has been released.
                        muxController?.Disconnect(muxContext);
                    }

                    // The result is built while the lock is still held, and returning from inside
                    // the lock releases it.
                    return StepExecutionResult.CreateAutoResult(
                        continuity == expectedContinuity,
                        $"Continuity Measured: {continuity}, Expected: {expectedContinuity}");
                }
            }
            catch (Exception ex)
            {
                // Every failure becomes a failed step that carries only the exception message,
                // including an out-of-range index or a device that is not connected.
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        public StepExecutionResult KSMeasureResistance(StepExecutionInput paramList)
        {
            try
            {
                IMultimeterMuxController muxController = MuxController;
                MultimeterMuxContext muxContext = new(Nest, paramList, MultimeterMeasurementKind.Resistance);

                // The limits are read before the lock, so a missing or unparsable limit fails the
                // step before any routing happens.
                double min = paramList.GetStepParameterValue<double>("MinValue", true);
                double max = paramList.GetStepParameterValue<double>("MaxValue", true);
                uint averages = paramList.GetStepParameterValue<uint>("Averages", true);

                // Scale and variable are fetched as StepParameter objects rather than typed
                // values; GetResistanceScale and SaveVariable treat null as absent.
                StepParameter scale = paramList.GetStepParameter("MultimeterScale", false);
                StepParameter variable = paramList.GetStepParameter("Save to Variable", false);

                KeysightService keysight = ServiceManager.GetRegisteredService<KeysightService>();

                lock (keysight.KeysightLockService.LockObject)
                {
                    muxController?.Connect(muxContext);

                    double measure;
                    try
                    {
                        // The scale is resolved inside the lock after Connect, so a scale that fails
                        // to parse throws while the route is connected; the finally releases it.
                        ResistanceScale resistanceScale = GetResistanceScale(scale);
                        measure = keysight.MeasureResistance(0, resistanceScale, averages);
                    }
                    finally
                    {
                        muxController?.Disconnect(muxContext);
                    }

                    // Resistance saves the reading whether or not it is in range and passes false
                    // for allowMissingManager. If a variable is named but VariableManager is null,
                    // the step therefore throws and fails after the reading was taken.
                    SaveVariable(variable, measure, true, false);

                    return CreateNumericResult(
                        RangeUtils.IsInRange(measure, min, max),
                        measure,
                        min,
                        max,
                        "Ohms");
                }
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        public StepExecutionResult KSMeasureCurrentDCShunt(StepExecutionInput paramList)
        {
            try
            {
                IMultimeterMuxController muxController = MuxController;
                MultimeterMuxContext muxContext = new(Nest,
                    paramList,
                    MultimeterMeasurementKind.CurrentDCShunt);

                StepParameter scale = paramList.GetStepParameter("MultimeterScale", false);
                double min = paramList.GetStepParameterValue<double>("MinValue", true);
                double max = paramList.GetStepParameterValue<double>("MaxValue", true);
                double shunt = paramList.GetStepParameterValue<double>("ShuntValue", true);
                uint averages = paramList.GetStepParameterValue<uint>("Averages", true);
                double voltageResolution = paramList.GetStepParameterValueOrDefault<double>(
                    "Voltage Resolution",
                    KeysightBase.VoltageResolution);
                // Checked before the lock and Connect, so a zero shunt fails the step without
                // touching the route or the instrument; negative values are not rejected.
                if (shunt == 0)
                {
                    throw new Exception("Shunt value can't be 0");
                }

                StepParameter variable = paramList.GetStepParameter("Save to Variable", false);
                StepParameter getMaxValue = paramList.GetStepParameter("Use Max Value", false);
                StepParameter averageTimeMs = paramList.GetStepParameter("Average Time ms", false);
                StepParameter resolution = paramList.GetStepParameter("Resolution", false);

                KeysightService keysight = ServiceManager.GetRegisteredService<KeysightService>();

                lock (keysight.KeysightLockService.LockObject)
                {
                    muxController?.Connect(muxContext);

                    double measure;
                    try
                    {
                        var parameters = CreateSampledVoltageParameters(
                            scale,
                            averages,
                            voltageResolution,
                            getMaxValue,
                            averageTimeMs,
                            resolution);

                        double voltage = keysight.MeasureVoltageDC(0, parameters);
                        // Ohm's law turns the shunt voltage into current; for example, 0.05 V
                        // across a 0.1 Ohm shunt gives 0.5 A, which is then range checked in
                        // amperes.
                        measure = voltage / shunt;
                    }
                    finally
                    {
                        muxController?.Disconnect(muxContext);
                    }

                    bool passed = RangeUtils.IsInRange(measure, min, max);
                    // The reading is stored only when it passes, and a missing VariableManager is
                    // tolerated.
                    SaveVariable(variable, measure, passed, true);

                    return CreateNumericResult(passed, measure, min, max, "A");
                }
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        /// <summary>
        /// DC voltage with optional max-value capture and averaging time; the voltage resolution
        /// defaults to KeysightBase.VoltageResolution when not given.
        /// </summary>
        public StepExecutionResult KSMeasureVoltageDC(StepExecutionInput paramList)
        {
            try
            {
                IMultimeterMuxController muxController = MuxController;
                MultimeterMuxContext muxContext = new(Nest, paramList, MultimeterMeasurementKind.VoltageDC);

                StepParameter scale = paramList.GetStepParameter("MultimeterScale", false);
                double min = paramList.GetStepParameterValue<double>("MinValue", true);
                double max = paramList.GetStepParameterValue<double>("MaxValue", true);
                uint averages = paramList.GetStepParameterValue<uint>("Averages", true);
                double voltageResolution = paramList.GetStepParameterValueOrDefault<double>(
                    "Voltage Resolution",
                    KeysightBase.VoltageResolution);

                // These optional tuning parameters feed CreateSampledVoltageParameters, where each
                // absent one falls back to its default.
                StepParameter variable = paramList.GetStepParameter("Save to Variable", false);
                StepParameter getMaxValue = paramList.GetStepParameter("Use Max Value", false);
                StepParameter averageTimeMs = paramList.GetStepParameter("Average Time ms", false);
                StepParameter resolution = paramList.GetStepParameter("Resolution", false);

                KeysightService keysight = ServiceManager.GetRegisteredService<KeysightService>();

                lock (keysight.KeysightLockService.LockObject)
                {
                    muxController?.Connect(muxContext);

                    double measure;
                    try
                    {
                        // Built inside the try, after Connect, so a scale, flag or resolution that
                        // fails to parse throws while the route is connected and is still released
                        // by the finally.
                        var parameters = CreateSampledVoltageParameters(
                            scale,
                            averages,
                            voltageResolution,
                            getMaxValue,
                            averageTimeMs,
                            resolution);

                        measure = keysight.MeasureVoltageDC(0, parameters);
                    }
                    finally
                    {
                        muxController?.Disconnect(muxContext);
                    }

                    bool passed = RangeUtils.IsInRange(measure, min, max);
                    SaveVariable(variable, measure, passed, true);

                    return CreateNumericResult(passed, measure, min, max, "V");
                }
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        public StepExecutionResult KSMeasureVoltageAC(StepExecutionInput paramList)
        {
            try
            {
                IMultimeterMuxController muxController = MuxController;
                MultimeterMuxContext muxContext = new(
                    Nest,
                    paramList,
                    MultimeterMeasurementKind.VoltageAC);

                StepParameter scale = paramList.GetStepParameter("MultimeterScale", false);
                double min = paramList.GetStepParameterValue<double>("MinValue", true);
                double max = paramList.GetStepParameterValue<double>("MaxValue", true);
                uint averages = paramList.GetStepParameterValue<uint>("Averages", true);
                // Voltage Resolution falls back to KeysightBase.VoltageResolution when it is
                // absent.
                double voltageResolution = paramList.GetStepParameterValueOrDefault<double>(
                    "Voltage Resolution",
                    KeysightBase.VoltageResolution);

                StepParameter variable = paramList.GetStepParameter("Save to Variable", false);
                StepParameter resolution = paramList.GetStepParameter("Resolution", false);

                KeysightService keysight = ServiceManager.GetRegisteredService<KeysightService>();

                lock (keysight.KeysightLockService.LockObject)
                {
                    muxController?.Connect(muxContext);

                    double measure;
                    try
                    {
                        // AC voltage uses the plain builder, so Use Max Value and Average Time ms
                        // are not read by this step.
                        var parameters = CreateVoltageParameters(scale, averages, voltageResolution, resolution);
                        measure = keysight.MeasureVoltageAC(0, parameters);
                    }
                    finally
                    {
                        muxController?.Disconnect(muxContext);
                    }

                    bool passed = RangeUtils.IsInRange(measure, min, max);
                    SaveVariable(variable, measure, passed, true);

                    return CreateNumericResult(passed, measure, min, max, "V");
                }
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        public StepExecutionResult KSMeasureCurrentDC(StepExecutionInput paramList)
        {
            try
            {
                IMultimeterMuxController muxController = MuxController;
                MultimeterMuxContext muxContext = new(Nest, paramList, MultimeterMeasurementKind.CurrentDC);

                StepParameter scale = paramList.GetStepParameter("MultimeterScale", false);
                double min = paramList.GetStepParameterValue<double>("MinValue", true);
                double max = paramList.GetStepParameterValue<double>("MaxValue", true);
                uint averages = paramList.GetStepParameterValue<uint>("Averages", true);
                double voltageResolution = paramList.GetStepParameterValueOrDefault<double>(
                    "Voltage Resolution",
                    KeysightBase.VoltageResolution);

                StepParameter variable = paramList.GetStepParameter("Save to Variable", false);
                StepParameter resolution = paramList.GetStepParameter("Resolution", false);

                KeysightService keysight = ServiceManager.GetRegisteredService<KeysightService>();

                lock (keysight.KeysightLockService.LockObject)
                {
                    muxController?.Connect(muxContext);

                    double measure;
                    try
                    {
                        var parameters = CreateVoltageParameters(scale, averages, voltageResolution, resolution);
                        // Averaging time and max capture are set explicitly, so this step never
                        // requests a sampled reading, whatever the VoltageParameters defaults are.
                        parameters.AverageTimeMs = 0;
                        parameters.GetMaxValue = false;

                        measure = keysight.MeasureVoltageDC(0, parameters);
                    }
                    finally
                    {
                        muxController?.Disconnect(muxContext);
                    }

                    bool passed = RangeUtils.IsInRange(measure, min, max);
                    // Saves only a passing reading, and requires VariableManager whenever a
                    // variable is named.
                    SaveVariable(variable, measure, passed, false);

                    return CreateNumericResult(passed, measure, min, max, "A");
                }
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        public StepExecutionResult KSMeasureFrequency(StepExecutionInput paramList)
        {
            try
            {
                IMultimeterMuxController muxController = MuxController;
                MultimeterMuxContext muxContext = new(
                    Nest,
                    paramList,
                    MultimeterMeasurementKind.Frequency);

                StepParameter scale = paramList.GetStepParameter("MultimeterScale", false);
                double min = paramList.GetStepParameterValue<double>("MinValue", true);
                double max = paramList.GetStepParameterValue<double>("MaxValue", true);
                uint averages = paramList.GetStepParameterValue<uint>("Averages", true);
                StepParameter variable = paramList.GetStepParameter("Save to Variable", false);

                KeysightService keysight = ServiceManager.GetRegisteredService<KeysightService>();

                lock (keysight.KeysightLockService.LockObject)
                {
                    muxController?.Connect(muxContext);

                    double measure;
                    try
                    {
                        // The scale is resolved inside the try, so an unparsable scale still
                        // reaches Disconnect.
                        FrequencyScale frequencyScale = GetFrequencyScale(scale);
                        // Only the scale and averages are configurable here; this step reads no
                        // Resolution step parameter.
                        measure = keysight.MeasureFrequency(0, frequencyScale, averages);
                    }
                    finally
                    {
                        muxController?.Disconnect(muxContext);
                    }

                    bool passed = RangeUtils.IsInRange(measure, min, max);
                    SaveVariable(variable, measure, passed, true);

                    return CreateNumericResult(passed, measure, min, max, "Hz");
                }
            }
            catch (Exception ex)
            {
                return StepExecutionResult.CreateFailedResult(ex.Message);
            }
        }

        /// <summary>
        /// Stores the reading under the name given by the variable parameter's value, formatted by
        /// double.ToString in the current culture. allowMissingManager selects whether a null
        /// VariableManager is skipped or dereferenced.
        /// </summary>
        private void SaveVariable(
            StepParameter variable,
            double measure,
            bool shouldSave,
            bool allowMissingManager)
        {
            // Nothing is saved when no variable parameter was supplied or when the caller's
            // condition is false.
            if (variable == null || !shouldSave)
            {
                return;
            }

            if (allowMissingManager)
            {
                VariableManager?.AddVariable(variable.Value, measure.ToString());
            }
            else
            {
                // With no null check here, a null VariableManager throws, and the calling step's
                // catch turns that into a failed result.
                VariableManager.AddVariable(variable.Value, measure.ToString());
            }
        }
    }
}
