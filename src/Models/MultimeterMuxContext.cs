/*
 * Immutable inputs for one mux routing: nest index, step inputs and measurement kind. A null step
 * input is rejected. OwlMuxController keys its route state by this instance.
 */
using IDEA.TestExecutive.Core.Models;

using System;

namespace KeysightManager.Models;
public sealed class MultimeterMuxContext
{
    public int Nest { get; }
    public StepExecutionInput Parameters { get; }
    public MultimeterMeasurementKind MeasurementKind { get; }

    public MultimeterMuxContext(int nest, StepExecutionInput parameters, MultimeterMeasurementKind measurementKind)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        Nest = nest;
        Parameters = parameters;
        MeasurementKind = measurementKind;
    }
}
