/*
 * A collection of valves that reports its devices as hosted.
 */
using GeneralServices;

namespace CalsaLin;public class ValveManagedEventCollection:ManagedEventCollection<IValve>{

public override bool IsHostedDevices()=>true;
}
