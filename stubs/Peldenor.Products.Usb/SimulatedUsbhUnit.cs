// Stands in for the transducer hardware behind the Peldenor USB SDK: simulated units held in
// memory. A test attaches a unit of a model with a serial number and sets the pressure applied to
// it; DetectDevices lists it and readings follow the applied pressure. The units plugged in when
// the SDK is first used come from the environment:
//   PELDENOR_USBH  model (PX409Usbh or PX51Usbh):serial:pressure in PSIG of each unit, comma separated
using System.Globalization;

namespace Peldenor.Products.Usb;

public sealed class SimulatedUsbhUnit
{
    private static readonly object registryLock = new();
    private static readonly List<SimulatedUsbhUnit> attached = new();
    private double pressure;

    static SimulatedUsbhUnit()
    {
        foreach (var f in (Environment.GetEnvironmentVariable("PELDENOR_USBH") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(u => u.Split(':')))
        {
            var unit = f[0] switch
            {
                nameof(PX409Usbh) => Attach<PX409Usbh>(f[1]),
                nameof(PX51Usbh) => Attach<PX51Usbh>(f[1]),
                _ => throw new ArgumentException($"PELDENOR_USBH: no transducer model {f[0]}")
            };
            unit.Pressure = double.Parse(f[2], CultureInfo.InvariantCulture);
        }
    }

    private SimulatedUsbhUnit(Type model, string serialNumber, string range, string units)
    {
        Model = model;
        SerialNumber = serialNumber;
        Range = range;
        Units = units;
        FirmwareName = model.Name;
    }

    public Type Model { get; }
    public string SerialNumber { get; }
    public string Range { get; }
    public string Units { get; }
    public string FirmwareVersion { get; set; } = "1.0.0";
    public string FirmwareName { get; set; }
    public bool IsAttached { get; private set; }

    /// <summary>The pressure applied to the transducer, in its units.</summary>
    public double Pressure
    {
        get => Volatile.Read(ref pressure);
        set => Volatile.Write(ref pressure, value);
    }

    /// <summary>Plugs in a transducer of model TTransducer (PX409Usbh or PX51Usbh).</summary>
    public static SimulatedUsbhUnit Attach<TTransducer>(string serialNumber, string range = "0-100", string units = "PSIG")
        where TTransducer : UsbhTransducer
    {
        var unit = new SimulatedUsbhUnit(typeof(TTransducer), serialNumber, range, units) { IsAttached = true };
        lock (registryLock)
        {
            attached.Add(unit);
        }
        return unit;
    }

    /// <summary>Unplugs it: no longer detected, and the objects already opened on it throw IOException.</summary>
    public void Detach()
    {
        lock (registryLock)
        {
            attached.Remove(this);
            IsAttached = false;
        }
    }

    internal static List<SimulatedUsbhUnit> AttachedOf(Type model)
    {
        lock (registryLock)
        {
            return attached.Where(u => u.Model == model).ToList();
        }
    }
}
