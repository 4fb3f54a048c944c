// Stands in for PX409 RS-485 pressure transducers: serves simulated units on one end of a socat
// pseudo-terminal pair until Ctrl+C or kill.
//   PX409Simulator <port> <serial>[@<address>]=<pressure> ...
// A unit with @address is in multidrop mode at that address; one without is the standalone unit.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using PX409Simulator;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: PX409Simulator <port> <serial>[@<address>]=<pressure PSI> ...");
    return 1;
}

SimulatedTransducer[] units = args.Skip(1).Select(spec =>
{
    string[] unitAndPressure = spec.Split('=');
    string[] serialAndAddress = unitAndPressure[0].Split('@');
    int? address = serialAndAddress.Length > 1 ? int.Parse(serialAndAddress[1], CultureInfo.InvariantCulture) : null;
    return new SimulatedTransducer(serialAndAddress[0], double.Parse(unitAndPressure[1], CultureInfo.InvariantCulture), address);
}).ToArray();

using SimulatedBus bus = new SimulatedBus(args[0], units);
Console.WriteLine($"Simulating {units.Length} PX409 unit(s) on {args[0]}.");
ManualResetEvent stop = new ManualResetEvent(false);
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
stop.WaitOne();
return 0;
