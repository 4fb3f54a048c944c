/*
 * Sends one ICMP echo and returns true only for a Success reply; other statuses give false, and a
 * PingException is logged under NETWORK and also gives false. The Ping is disposed either way.
 */
using System.Net.NetworkInformation;
namespace GeneralServices;

public class PingHost
{
    public static bool Ping(string nameOrAddress, int timeout_ms = 250)
    {
        bool pingable = false;
        Ping pinger = null;

        try
        {
            pinger = new Ping();
            PingReply reply = pinger.Send(nameOrAddress, timeout_ms);
            pingable = reply.Status == IPStatus.Success;
        }
        catch (PingException pe)
        {
            // Log PingExceptions and return false;
            ErrorLogger.Error("Ping Exception!?", pe,"NETWORK");
        }
        finally
        {
            pinger?.Dispose();
        }

        return pingable;
    }
}
