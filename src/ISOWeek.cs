namespace System.Globalization;

/// <summary>ISO 8601 weeks: Monday starts a week, and the week's Thursday decides its year.</summary>
public static class ISOWeek
{
    static DateTime Thursday(DateTime date) => date.Date.AddDays(3 - ((int)date.DayOfWeek + 6) % 7);
    public static int GetYear(DateTime date) => Thursday(date).Year;
    public static int GetWeekOfYear(DateTime date) => (Thursday(date).DayOfYear - 1) / 7 + 1;
}
