// Stand-in for a Keysight bench multimeter: listens on 127.0.0.1 and answers SCPI like a DMM. It
// prints every command it receives; a command whose first word starts with CONF selects that word
// as the function; READ? answers the next reading given for that function, round and round, in
// SCPI form, and the overload value +9.90000000E+37 when none were given, as an open input reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Simulation;

public sealed class SimulatedMultimeter : IDisposable
{
    private const double Overload = 9.9E+37;
    private readonly TcpListener listener;
    private readonly Dictionary<string, double[]> readings;
    private readonly Dictionary<string, int> next = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> received = [];
    private string function = string.Empty;

    /// <summary>
    /// Port 0 takes any free port; readings are given by function, e.g. "CONF:VOLT:DC".
    /// </summary>
    public SimulatedMultimeter(int port, IDictionary<string, double[]> readings)
    {
        this.readings = new Dictionary<string, double[]>(readings, StringComparer.OrdinalIgnoreCase);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Every command received so far, in order.
    /// </summary>
    public string[] Commands
    {
        get
        {
            lock (received)
            {
                return [.. received];
            }
        }
    }

    /// <summary>
    /// Reads arguments like CONF:VOLT:DC=5.01,4.99 into readings by function.
    /// </summary>
    public static Dictionary<string, double[]> ParseReadings(IEnumerable<string> arguments) =>
        arguments.Select(argument => argument.Split('=', 2)).ToDictionary(
            pair => pair[0],
            pair => pair[1].Split(',').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray());

    public void Dispose() => listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            try
            {
                string command;
                while ((command = await reader.ReadLineAsync()) != null)
                {
                    string reply = Answer(command.Trim());
                    if (reply != null)
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\n"));
                    }
                }
            }
            catch (IOException)
            {
                // The plug-in dropped the connection.
            }
        }
    }

    private string Answer(string command)
    {
        lock (received)
        {
            received.Add(command);
            Console.WriteLine(command);
            string word = command.Split(' ')[0];
            if (word.StartsWith("CONF", StringComparison.OrdinalIgnoreCase))
            {
                function = word;
            }
            if (!command.Equals("READ?", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (!readings.TryGetValue(function, out double[] values))
            {
                return Format(Overload);
            }
            next.TryGetValue(function, out int index);
            next[function] = (index + 1) % values.Length;
            return Format(values[index]);
        }
    }

    private static string Format(double value) =>
        value.ToString("+0.00000000E+00;-0.00000000E+00", CultureInfo.InvariantCulture);
}
