using System;

namespace CalsaLin
{
    /// <summary>
    /// Marks the class for device configuration. Must provide the connection type of the device
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ConfigurableDeviceAttribute: Attribute
    {
        public DeviceConnectType ConnectType { get; set; }

        /// <summary>
        /// Only one per class, because AllowMultiple is false; the connect type has to be given
        /// here and stays settable afterwards.
        /// </summary>
        public ConfigurableDeviceAttribute(DeviceConnectType connectType) 
        { 
            ConnectType = connectType;
        }
    }
}
