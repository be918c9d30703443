/*
 * Routes a nest's multimeter through Aquarius relays and outputs around a measurement. Connect
 * reads the channel and pause from the step parameters and stores them keyed by the context. For
 * DC current it then switches the shunt and ground outputs, and it closes the relay last.
 * Disconnect reverses that order and drops the stored state, so both calls must use the same
 * context instance.
 */
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using IDEA.TestExecutive.Core.Factories;
using IDEA.TestExecutive.DB.Models;

using KeysightManager.Interfaces;
using KeysightManager.Models;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace KeysightManager.Services
{
public class OwlMuxController : IMultimeterMuxController
{
    private readonly Func<AquariusService> getService;
    /// <summary>
    /// ConditionalWeakTable keys by reference and does not keep a context alive, so the state of a
    /// route that is never disconnected goes away with its context.
    /// </summary>
    private readonly ConditionalWeakTable<MultimeterMuxContext, RouteState> routes = [];
    public OwlMuxController(Func<AquariusService> getService)
    {
        ArgumentNullException.ThrowIfNull(getService);
        this.getService = getService;
    }

    public void Connect(MultimeterMuxContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var route = new RouteState
        {
            Channel = context.Parameters.GetStepParameter("Channel", required: true),
            Pause = context.Parameters.GetStepParameterValue<int>("Pause", required: true)
        };
        // Add throws if this context is already connected, so a second Connect before Disconnect
        // fails before any hardware is switched.
        routes.Add(context, route);

        if (context.MeasurementKind is MultimeterMeasurementKind.CurrentDC)
            ConnectCurrent(context, route);

        SetRelay(context, route, true);
    }

    public void Disconnect(MultimeterMuxContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A context that was never connected, or was already disconnected, throws here before any
        // relay is opened.
        var route = routes.GetValue(context,
            _ => throw new InvalidOperationException("Route has not been connected."));

        SetRelay(context, route, false);
        if (context.MeasurementKind is MultimeterMeasurementKind.CurrentDC)
            DisconnectCurrent(context, route);

        routes.Remove(context);
    }

    private void ConnectCurrent(MultimeterMuxContext context, RouteState route)
    {
        var service = getService();
        // The service is kept so that DisconnectCurrent restores outputs on this same instance,
        // even if getService later returns another.
        route.CurrentService = service;
        AquariusOutputProperties shuntInput = AquariusPropsFactory.GetOutputProperties(context.Parameters, "ShuntInput", true);
        AquariusOutputProperties gnd = AquariusPropsFactory.GetOutputProperties(context.Parameters, "GND", false);

        ApplyOutput(service, context.Nest, shuntInput);
        Pause(shuntInput.Delay);

        ApplyOutput(service, context.Nest, gnd);
        Pause(gnd.Delay);
    }

    private void DisconnectCurrent(MultimeterMuxContext context, RouteState route)
    {
        // Disconnect asks for the opposite flags from ConnectCurrent and applies ground before
        // shunt, mirroring the connect order.
        AquariusOutputProperties gnd = AquariusPropsFactory.GetOutputProperties(context.Parameters, "GND", true);
        AquariusOutputProperties shuntInput = AquariusPropsFactory.GetOutputProperties(context.Parameters, "ShuntInput", false);
        AquariusService service = route.CurrentService;

        ApplyOutput(service, context.Nest, gnd);
        Pause(gnd.Delay);

        ApplyOutput(service, context.Nest, shuntInput);
        Pause(shuntInput.Delay);
    }

    private void SetRelay(MultimeterMuxContext context, RouteState route, bool state)
    {
        var channel = route.Channel;
        int output = channel.GetDataValue<int>("Channel");
        int address = channel.GetDataValue<int>("Owl ID");
        // The relay is switched on a fresh getService() result, not on the stored current service.
        ApplyRelay(getService(), context.Nest, address, output, state);
        Pause(route.Pause);
    }

    internal virtual void ApplyOutput(AquariusService service, int nest, AquariusOutputProperties properties)
        => service.DevCollection[nest].SetOutput(properties);

    internal virtual void Pause(int milliseconds)
        => System.Threading.Thread.Sleep(milliseconds);

    internal virtual void ApplyRelay(AquariusService service, int nest, int address, int channel, bool state)
    {
        service.DevCollection[nest].Owl.Address = address;
        if (state)
        {
            service.DevCollection[nest].Owl.CloseRelay(channel);
        }
        else
        {
            // Opening releases every relay at this address, not only the routed channel.
            service.DevCollection[nest].Owl.OpenAllRelays();
        }
    }

    private sealed class RouteState
    {
        public StepParameter Channel { get; set; } = null!;
        public int Pause { get; set; }
        public AquariusService CurrentService { get; set; } = null!;
    }
}
}
