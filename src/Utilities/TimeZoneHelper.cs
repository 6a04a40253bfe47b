using System;

namespace PhotoOrganizerAI.Utilities;

/// <summary>
/// Converts UTC to India Standard Time (IST, UTC+5:30).
/// Safe for use on Windows 10/11 WinUI 3 environments.
/// </summary>
public static class TimeZoneHelper
{
    private static readonly System.Lazy<TimeZoneInfo> s_istTimeZone = new(() =>
    {
        try
        {
            // This Windows zone ID is tried first; the IANA ID covers systems that only resolve
            // IANA names.
            return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
        }
        catch
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
            }
            catch
            {
                // The custom zone has a fixed +5:30 offset and no daylight rules.
                return TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromHours(5.5), "India Standard Time", "India Standard Time");
            }
        }
    });

    /// <summary>Standard Indian time zone object.</summary>
    public static TimeZoneInfo IstTimeZone => s_istTimeZone.Value;

    /// <summary>Current India Standard Time.</summary>
    public static DateTime NowIst => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, IstTimeZone);

    /// <summary>Converts any UTC/Local datetime to exact India Standard Time.</summary>
    public static DateTime ToIst(DateTime dateTime)
    {
        // Unspecified values are relabelled as UTC without shifting; Local values are shifted
        // to UTC before conversion.
        var utc = dateTime.Kind == DateTimeKind.Utc ? dateTime
            : dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime()
            : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, IstTimeZone);
    }

    /// <summary>Converts any UTC/Local datetimeOffset to exact India Standard Time.</summary>
    public static DateTimeOffset ToIst(DateTimeOffset dateTimeOffset)
    {
        // The offset is honoured here, so 12:00+00:00 becomes 17:30+05:30.
        return TimeZoneInfo.ConvertTime(dateTimeOffset, IstTimeZone);
    }
}
