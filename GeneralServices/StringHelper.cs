namespace GeneralServices;

using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Newtonsoft.Json;

public static class StringHelper
{
    public static readonly char[] SequenceSeperators = new[] { ',', ';' };

    private static readonly ConcurrentDictionary<string, int?> _cache = new();

    /// <summary>
    /// Results are cached per type and property name, including null for properties without a
    /// StringLength attribute. An unknown property throws ArgumentException and is not cached, so
    /// every call with it throws again.
    /// </summary>
    public static int? GetMaxStringLength<T>(string propertyName)
    {
        var cacheKey = typeof(T).FullName + "." + propertyName;

        return _cache.GetOrAdd(cacheKey, key =>
        {
            PropertyInfo? property = typeof(T).GetProperty(propertyName);
            if (property == null)
                throw new ArgumentException($"Property '{propertyName}' not found on type '{typeof(T).Name}'");

            return property.GetCustomAttributes(typeof(StringLengthAttribute), false)
                .Cast<StringLengthAttribute>()
                .FirstOrDefault()
                ?.MaximumLength;
        });

    }

    /// <summary>
    /// Convert a string containing a sequence of data into an IEnumerable of type T
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="FormatException"></exception>
    public static IEnumerable<T> GetListFromString<T>(string str)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            throw new ArgumentException("Input string cannot be null or empty", nameof(str));
        }

        try
        {
            // Check if the string is in JSON format
            if (str.Trim().StartsWith("[") && str.Trim().EndsWith("]"))
            {
                // Deserialize the JSON string into a list of T
                return JsonConvert.DeserializeObject<List<T>>(str);
            }
            else
            {
                // Split the string by using the predefined common seperators and convert each item to type T
                return str.Split(SequenceSeperators, StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => (T)Convert.ChangeType(item.Trim(), typeof(T)))
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            // JSON and conversion failures both surface as FormatException, with the cause as the
            // inner exception.
            throw new FormatException($"The input string ({str}) is not in a valid formatto convert to type {typeof(T)}", ex);
        }
    }
}
