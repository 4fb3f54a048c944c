/*
 * Forwards each property change of a temperature controller to LoggingControl, ignores null
 * senders, and logs any exception instead of letting it leave the handler.
 */
using System.ComponentModel;
using GeneralServices;

namespace CalsaLin;public class TemperatureControllerManagedEventCollection:ManagedEventCollection<ITemperatureController>{
protected override void PropertyChange(object temperatureController,PropertyChangedEventArgs ea){
try{
if(temperatureController==null){
return;
}
LoggingControl.TemperatureControllerLog((ITemperatureController)temperatureController,ea.PropertyName);
}catch(Exception e){
ErrorLogger.Error("TemperatureController Property Change Error Caught!:\n",e,"SYSTEM");
}
}

public override bool IsHostedDevices()=>true;
}
