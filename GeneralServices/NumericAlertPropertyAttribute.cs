/*
 * Lets one property carry an optional display name, stored in DisplayName, which is null when none
 * is given.
 */
using System;

namespace GeneralServices
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class NumericAlertPropertyAttribute : Attribute
    {
        public string DisplayName;

        public NumericAlertPropertyAttribute(string name = null)
        {
            this.DisplayName = name;
        }
    }
}
