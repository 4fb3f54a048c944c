using System.Globalization;
using System.Reflection;
using System.ComponentModel;

namespace GeneralServices;

public static class EnumHelper
{
    /// <summary>
    ///     Retrieves all the value descriptions from the
    ///     enumeration as a list of strings
    /// </summary>
    public static List<string> GetDescriptions<T>() where T : Enum
    {
        List<string> descriptions = new List<string>();
        foreach (T enumValue in Enum.GetValues(typeof(T)))
        {
            descriptions.Add(enumValue.Description());
        }

        return descriptions;
    }

    /// <summary>
    ///     Retrieves all values from the enumeration as a dictionary
    ///     with the item descriptions as the keys
    /// </summary>
    public static Dictionary<string, int> GetDescriptionsAndValues<T>() where T : Enum
    {
        Dictionary<string, int> enumValues = new Dictionary<string, int>();
        foreach (T enumValue in Enum.GetValues(typeof(T)))
        {
            // Two members with the same description make Add throw ArgumentException.
            enumValues.Add(enumValue.Description(), Convert.ToInt32(enumValue));
        }

        return enumValues;
    }

    /// <summary>
    ///     Retrieves the description of an enumeration entry
    /// </summary>
    public static string Description(this Enum value)
    {
        // Returns an empty string for null, and for values that have no named field. One example
        // is an undefined number cast to the enum, whose ToString is just the digits.
        FieldInfo? field = value?.GetType().GetField(value.ToString());
        if (field == null)
        {
            return string.Empty;
        }

        object[] attribs = field.GetCustomAttributes(false);
        if (attribs.Length > 0)
        {
            // Reads Description from the first description attribute on the field. A missing
            // attribute or a null Description falls back to the member name.
            dynamic? attrib = attribs.OfType<DescriptionAttribute>().FirstOrDefault();
            return attrib?.Description ?? value.ToString();
        }

        return value.ToString();
    }

    /// <summary>
    ///     Convert a string with an Enum understandable value to an instance of that enum
    /// </summary>
    /// <param name="enumType">The type of the Enum you are attempting to match</param>
    /// <exception cref="InvalidCastException">Occurs if you attempt to pass a type that isnt an Enum as the enumType</exception>
    /// <exception cref="InvalidEnumArgumentException">Description text did not match to any known enum value</exception>
    /// <returns>Matching enum of the type requested</returns>
    public static Enum FromDescription(this string description, Type enumType)
    {
        // True for any concrete enum type, but false for typeof(Enum) itself.
        if (!enumType.IsSubclassOf(typeof(Enum)))
        {
            throw new InvalidCastException("Attempting to get Enum description from wrong type of: " +
                                           enumType.ToString());
        }

        //Try intepreting this as a raw int based enum
        if (int.TryParse(description, NumberStyles.Integer, null, out int rawValue) &&
            rawValue.EnumContainsValue(enumType))
        {
            return (Enum)Enum.Parse(enumType, rawValue.ToString());
        }

        foreach (Enum enumVal in Enum.GetValues(enumType))
        {
            // Matches the description or the member name, ignoring case. The first match in
            // GetValues order wins.
            if (string.Equals(enumVal.Description(), description, StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(enumVal.ToString(), description, StringComparison.InvariantCultureIgnoreCase))
            {
                return enumVal;
            }
        }

        throw new InvalidEnumArgumentException(
            "Failed to match the description: " + description + ", " + "to an enum value from type: " + enumType);
    }


    /// <summary>
    ///     Convert a string with an Enum understandable value to an instance of that enum and return the yype
    ///     <br></br>
    ///     This function will attempt to match to an enum value by using the following criteria (in order of importance):
    ///     <br></br>
    ///     1.) Int Value of the Enum From the Description
    ///     <br></br>
    ///     2.) Name or Description of the Enum objects Field Value
    /// </summary>
    /// <exception cref="InvalidCastException">Occurs if you attempt to pass a type that isnt an Enum as the enumType</exception>
    /// <exception cref="InvalidEnumArgumentException">Description text did not match to any known enum value</exception>
    /// <returns>Matching enum of the type requested</returns>
    public static T FromDescription<T>(this string description) where T : Enum
    {
        return (T)description.FromDescription(typeof(T));
    }

    /// <summary>
    ///     Checks if an integer contains a cooresponding value in a
    ///     specific enumeration
    /// </summary>
    /// <param name="value">Value to look for in the enum</param>
    public static bool EnumContainsValue(this int value, Type enumType)
    {
        foreach (object enumInst in Enum.GetValues(enumType))
        {
            // Converts the value whatever the enum's underlying integral type.
            if (value == Convert.ToDecimal(enumInst))
            {
                return true;
            }
        }

        return false;
    }
}
