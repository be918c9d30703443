// Starts the simulated multimeter: the first argument is the port (0 takes any free port), the
// rest are readings by function, e.g. CONF:VOLT:DC=5.01,4.99. Runs until stopped.
using Simulation;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using var multimeter = new SimulatedMultimeter(int.Parse(args[0]), SimulatedMultimeter.ParseReadings(args.Skip(1)));
Console.WriteLine($"Simulated multimeter listening on 127.0.0.1:{multimeter.Port}");
await Task.Delay(Timeout.Infinite);
