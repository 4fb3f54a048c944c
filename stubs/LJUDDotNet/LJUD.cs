// Stands in for the LabJack UD driver's LJUD static class: listing units, ePut, and the
// AddRequest / GoOne / GetFirstResult / GetNextResult request queue, answered by the simulated
// units of SimulatedU6.
namespace LabJack.LabJackUD;

public static class LJUD
{
    public enum DEVICE
    {
        U6 = 6,
    }

    public enum CONNECTION
    {
        USB = 1,
    }

    public enum IO
    {
        PIN_CONFIGURATION_RESET,
        PUT_CONFIG,
        PUT_AIN_RANGE,
        GET_AIN,
        GET_AIN_DIFF,
        PUT_DIGITAL_BIT,
        GET_DIGITAL_BIT,
        GET_DIGITAL_PORT,
        GET_COUNTER,
    }

    /// <summary>Channels 0–14 are AIN0–AIN14 and 0–22 the digital lines (FIO0–7, EIO0–7, CIO0–3, MIO0–2), used by number; the named members are configuration items.</summary>
    public enum CHANNEL
    {
        AIN_RESOLUTION = 1000,
    }

    /// <summary>Analog input ranges; in a name 'P' stands for the decimal point (BIPP1V is ±0.1 V).</summary>
    public enum RANGES
    {
        BIP10V = 2,
        BIP5V = 3,
        BIP2V = 4,
        BIP1V = 5,
        BIPP1V = 6,
        BIPP01V = 7,
        UNI10V = 102,
        UNI5V = 103,
        UNI2V = 104,
        UNI1V = 105,
        UNIP1V = 106,
        UNIP01V = 107,
    }

    public enum LJUDERROR
    {
        NO_ERROR = 0,
        INVALID_CHANNEL_NUMBER,
        INVALID_RANGE,
        INVALID_CONFIG,
        INVALID_IO_TYPE,
        INVALID_HANDLE,
        LABJACK_NOT_FOUND,
        NO_MORE_DATA_AVAILABLE,
    }

    /// <summary>Fills the serial numbers, local IDs and addresses of the attached units of that type; numFound gets their count.</summary>
    public static LJUDERROR ListAll(DEVICE deviceType, CONNECTION connectionType, ref int numFound, int[] serialNumbers, int[] ids, double[] addresses)
    {
        var units = SimulatedU6.Attached(deviceType, connectionType);
        numFound = Math.Min(units.Count, serialNumbers.Length);
        for (int i = 0; i < numFound; i++)
        {
            serialNumbers[i] = units[i].SerialNumber;
            ids[i] = units[i].LocalId;
            addresses[i] = 0;
        }
        return LJUDERROR.NO_ERROR;
    }

    /// <summary>Runs one request at once; its result is not queued.</summary>
    public static void ePut(int handle, IO ioType, CHANNEL channel, double value, int x1)
    {
        SimulatedU6.FromHandle(handle).Execute(new SimulatedU6.Request(ioType, (int)channel, value, x1, 0));
    }

    /// <summary>Queues a request on the unit until GoOne runs it.</summary>
    public static void AddRequest(int handle, IO ioType, int channel, double value, int x1, double userData)
    {
        SimulatedU6.FromHandle(handle).AddRequest(new SimulatedU6.Request(ioType, channel, value, x1, userData));
    }

    /// <summary>Runs the queued requests in order and keeps their results for GetFirstResult / GetNextResult.</summary>
    public static void GoOne(int handle)
    {
        SimulatedU6.FromHandle(handle).GoOne();
    }

    public static void GetFirstResult(int handle, ref IO ioType, ref CHANNEL channel, ref double value, ref int x1, ref double userData)
    {
        int ch = 0;
        GetFirstResult(handle, ref ioType, ref ch, ref value, ref x1, ref userData);
        channel = (CHANNEL)ch;
    }

    /// <summary>Gives the first result of the last GoOne; throws NO_MORE_DATA_AVAILABLE when there is none.</summary>
    public static void GetFirstResult(int handle, ref IO ioType, ref int channel, ref double value, ref int x1, ref double userData)
    {
        Copy(SimulatedU6.FromHandle(handle).Result(first: true), ref ioType, ref channel, ref value, ref x1, ref userData);
    }

    /// <summary>Gives the next result of the last GoOne; throws NO_MORE_DATA_AVAILABLE after the last.</summary>
    public static void GetNextResult(int handle, ref IO ioType, ref CHANNEL channel, ref double value, ref int x1, ref double userData)
    {
        int ch = 0;
        Copy(SimulatedU6.FromHandle(handle).Result(first: false), ref ioType, ref ch, ref value, ref x1, ref userData);
        channel = (CHANNEL)ch;
    }

    private static void Copy(SimulatedU6.Request result, ref IO ioType, ref int channel, ref double value, ref int x1, ref double userData)
    {
        ioType = result.IoType;
        channel = result.Channel;
        value = result.Value;
        x1 = result.X1;
        userData = result.UserData;
    }
}
