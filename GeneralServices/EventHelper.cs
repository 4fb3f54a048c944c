using System.Reflection;

namespace GeneralServices;

public static class EventHelper
{
    /// <summary>
    /// Detaches every handler of the object's field-like events, on its own type and its base
    /// types, by clearing the delegate fields that back them.
    /// </summary>
    public static void RemoveAllEventHandlers(object target)
    {
        if (target == null)
        {
            return;
        }

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            foreach (var eventInfo in type.GetEvents(flags))
            {
                var field = type.GetField(eventInfo.Name, flags);
                if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(target, null);
                }
            }
        }
    }
}
