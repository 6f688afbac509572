/*
 * Converts between DateTime/DateTimeOffset and Unix milliseconds. It also compares two timestamps
 * at millisecond precision when both carry milliseconds, and at whole seconds otherwise.
 */
namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

internal static class DateTimeExtensions
{
    public static long ToUtcUnixTimeMilliseconds(this DateTime dateTime)
    {
        // Local and Unspecified kinds are rejected rather than converted.
        if (dateTime.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException($"Provided time is not in UTC but '{dateTime.Kind}'");
        }
        return new DateTimeOffset(dateTime).ToUnixTimeMilliseconds();
    }
    
    public static DateTimeOffset UnixMillisecondsToDateTimeOffset(this long milliseconds)
    {
        // The result carries the machine's local offset instead of zero, though it denotes the
        // same instant.
        return new DateTimeOffset(DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime);
    }

    public static bool EqualsMillisecondsOrSecondsPrecision(DateTimeOffset a, DateTimeOffset b)
    {
        var aMs = a.ToUnixTimeMilliseconds();
        var bMs = b.ToUnixTimeMilliseconds();
        bool isADatabaseTimestamp = aMs % 1000 > 0;
        bool isBDatabaseTimestamp = bMs % 1000 > 0;
        // Example: for 1700000000123 and 1700000000000, the second has no millisecond part, so
        // seconds are compared (1700000000 for both) and the result is true. For 1700000000123 and
        // 1700000000124, milliseconds are compared and the result is false.
        if (isADatabaseTimestamp && isBDatabaseTimestamp)
        {
            return aMs == bMs;
        }
        else
        {
            var aSec = a.ToUnixTimeSeconds();
            var bSec = b.ToUnixTimeSeconds();
            return aSec == bSec;
        }
    }

    public static bool EqualsMillisecondsOrSecondsPrecision(this DateTime a, DateTime b)
    {
        return EqualsMillisecondsOrSecondsPrecision(new DateTimeOffset(a), new DateTimeOffset(b));
    }
}
