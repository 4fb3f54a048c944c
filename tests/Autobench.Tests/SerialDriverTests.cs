using System.Reflection;
using System.Runtime.CompilerServices;
using CalsaLin;

namespace Autobench.Tests;

/// <summary>
/// The wire framing and reply parsing of the serial drivers. The drivers' constructors open their
/// port and their properties notify through WPF, so the parsers run here on instances made without
/// a constructor, and ISCO's framing through its own static helpers.
/// </summary>
public class SerialDriverTests
{
    private static object Isco(string method, params object[] args) =>
        typeof(ISCOPumpWrapper).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void IscoFramesACommandAndTakesTheEmptyReplyFrameAsItsAcknowledgement()
    {
        Assert.Equal("1R001GA5", Isco("ConvertToDASNET", "G", 1u));

        // "R " (received, no message) and its checksum is how the pump accepts a command.
        Assert.True((bool)Isco("CheckChecksum", "R 8E\r"));
        Assert.True((bool)Isco("ReceiptAcknowledged", "R 8E\r"));
        Assert.False((bool)Isco("CheckChecksum", "R 8F\r"));

        // A reply that carries a message, such as a problem report, is no acknowledgement.
        const string problem = "R112PROBLEM=LOCAL MODE1C\r";
        Assert.True((bool)Isco("CheckChecksum", problem));
        Assert.False((bool)Isco("ReceiptAcknowledged", problem));
    }

    [Fact]
    public void IscoLimitsAreReadUpToTheReplysChecksum()
    {
        var isco = (ISCOPumpWrapper)RuntimeHelpers.GetUninitializedObject(typeof(ISCOPumpWrapper));
        isco.pumpA = (ISCOIndividualPump)RuntimeHelpers.GetUninitializedObject(typeof(ISCOIndividualPump));
        isco.lastresult = "R137MAX PRESS=100, MIN PRESS=0, MAX FLOW=50, MIN FLOW=0.00188\r";
        Assert.True((bool)Isco("CheckChecksum", isco.lastresult));

        Assert.True(isco.ParseLimits());
        // MIN FLOW is 0.001 and "88" is the checksum; flows are × 60 / 1000.
        Assert.Equal((10000, 3.0, 0.00006), (isco.pumpA.max_pressure, isco.pumpA.max_flow, Math.Round(isco.pumpA.min_flow, 10)));
    }

    [Fact]
    public void JulaboStatusRepliesReadAsStatusOrError()
    {
        var bath = (JulaboSerialWaterBath)RuntimeHelpers.GetUninitializedObject(typeof(JulaboSerialWaterBath));

        Assert.Equal("Remote Stop", bath.ParseSerialStatus("02 REMOTE STOP\r\n"));
        Assert.Equal("8 Invalid_Command : Invalid command.", bath.ParseSerialStatus("-08 INVALID COMMAND\r\n"));
        Assert.Equal("Invalid status code format.", bath.ParseSerialStatus("-99\r\n"));
    }

    [Fact]
    public void ChemyxTakesValuesFromItsReplyAndCountsAPromptAloneAsNoAnswer()
    {
        var pump = (ChemyxOEM)RuntimeHelpers.GetUninitializedObject(typeof(ChemyxOEM));

        pump.ParseMessage("set rate 30\r\nrate = 30\r\n>\r\n");
        Assert.Equal(30f, pump.rate);
        Assert.False(pump.NoResponse);

        pump.ParseMessage(">\r\n");
        Assert.True(pump.NoResponse);
    }

    [Fact]
    public void Tg1000AxisInfoGivesTheAxisAndItsLimitsInMicrometres()
    {
        const string info = "Axis Name : Z    Limits Status : 0\rMax Lim : 12.5   Min Lim : -2.25\r:A\r\n";

        Assert.True(ASIMicroscopeTG1000.VerifyAxisFromInfo(info, "Z"));
        Assert.False(ASIMicroscopeTG1000.VerifyAxisFromInfo(info, "X"));
        Assert.Equal(Tuple.Create(-2250.0, 12500.0), ASIMicroscopeTG1000.ParseOutDoubleAxisLimits(info, 1000));
    }
}
