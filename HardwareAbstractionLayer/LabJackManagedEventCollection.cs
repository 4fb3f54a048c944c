/*
 * Specializes the managed device collection for ILabJackDevice items and adds nothing.
 */
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    public class LabJackManagedEventCollection : ManagedEventCollection<ILabJackDevice>
    {
 
    }
}
