/*
 * Marks a method, at most once, with the configuration property name it uses and an optional
 * device type.
 */
using System;

namespace CalsaLin;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public class UseConfigPropertyAttribute : Attribute
{
    public string PropertyName { get; set; }
    public Type DeviceType { get; set; }

    public UseConfigPropertyAttribute(string propertyName)
    {
        PropertyName = propertyName;
    }
}
