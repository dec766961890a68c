using System.Globalization;

namespace CleanArchitecture.Application.Common.Extensions;

public static class ExtensionMethod
{
    private static readonly PersianCalendar Calendar = new();

    /// <summary>
    /// The date and time in the Persian calendar, e.g. "1405/09/22 15:41:00".
    /// </summary>
    public static string ToPersianDateTime(this DateTime date)
    {
        return $"{date.ToPersianDate()} {date:HH:mm:ss}";
    }

    /// <summary>
    /// The date in the Persian calendar, e.g. "1405/09/22".
    /// </summary>
    public static string ToPersianDate(this DateTime date)
    {
        return $"{Calendar.GetYear(date):0000}/{Calendar.GetMonth(date):00}/{Calendar.GetDayOfMonth(date):00}";
    }
}
