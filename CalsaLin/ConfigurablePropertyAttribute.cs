using System;

namespace CalsaLin
{
    // This is present on device classes and marks which properties of that class we want to be able to save for settings
    // This is an explicit marking that allows some configurable that can't be set with user data (ie naming instructions) and also makes it explicit which are configurable
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ConfigurablePropertyAttribute : Attribute
    {
        /// <summary>
        /// A pure marker with no data. Being present on a property is the whole signal, and it can
        /// be applied once per property.
        /// </summary>
        public ConfigurablePropertyAttribute() { }
    }
}
