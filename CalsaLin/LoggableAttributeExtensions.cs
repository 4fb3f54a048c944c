/*
 * Finds the LoggableAttribute on the public property of the action's target whose type is exactly
 * RelayCommand and whose name equals commandName, returning null when neither is found.
 */
using GeneralServices;
using System;
using System.Linq;
using System.Reflection;

namespace CalsaLin
{
    public static class LoggableAttributeExtensions
    {
        public static LoggableAttribute FindRelayCommandLogAttribute(this Action<object>? action, string commandName)
        {
            return action.Target.GetType()
                .GetProperties()
                .FirstOrDefault(p => p.PropertyType == typeof(RelayCommand) && p.Name == commandName)
                ?.GetCustomAttributes(true)
                .FirstOrDefault(a => a.GetType() == typeof(LoggableAttribute)) as LoggableAttribute;
        }
    }
}
