namespace CalsaLin;

/// <summary>
/// A Modbus bus host whose slaves are valves.
/// </summary>
public interface IValveControllerHost : IModbusHost
{
}
