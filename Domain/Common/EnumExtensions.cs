using System.ComponentModel;
using System.Reflection;

namespace AlveNia.Domain.Common.ExtensionMethods;

public static class EnumExtensions
{
    /// <summary>
    /// The Persian caption of an enum value, from its [Description]; of aliases, the first field of
    /// that value that has one. Falls back to the value's name.
    /// </summary>
    public static string GetPersianCaption(this Enum value)
    {
        var caption = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => Equals(f.GetValue(null), value))
            .Select(f => f.GetCustomAttribute<DescriptionAttribute>()?.Description)
            .FirstOrDefault(d => d != null);
        return caption ?? value.ToString();
    }
}
