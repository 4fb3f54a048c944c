// Lists the PX409 transducers on the RS-485 bus at the serial port named on the command line and
// prints each one's pressure.
using System;
using Peldenor.Products.RS485;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Peldenor.Products.RS485.Example <serial port>");
    return 1;
}

using PX409RS485Bus bus = new PX409RS485Bus();
bus.Initialize(args[0]);
bus.DetectDevicesOnBus();

if (bus.StandaloneDeviceOnBus == null && bus.MultidropDevicesOnBus.Count == 0)
{
    Console.WriteLine("No PX409 found on " + args[0] + ".");
    return 2;
}

if (bus.StandaloneDeviceOnBus != null)
    Console.WriteLine($"standalone   serial {bus.StandaloneDeviceOnBus.SerialNumber}: {bus.ReadPressure()} {bus.ReadUnits()}");

foreach (PX409RS485Multidrop unit in bus.MultidropDevicesOnBus)
    Console.WriteLine($"address {unit.UnitAddress:000}  serial {unit.SerialNumber}: {bus.ReadPressure(unit.UnitAddress)} {bus.ReadUnits(unit.UnitAddress)}");

return 0;
