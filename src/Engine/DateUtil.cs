namespace Engine;

public static class DateUtil
{
    /// <summary>
    /// Milliseconds since the Unix epoch.
    /// </summary>
    public static long toUnixTimeStamp(this DateTime dateTime)
        => new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// Whether a millisecond timestamp lies within the given seconds of now.
    /// </summary>
    public static bool CheckTimeSpanMiliSecond(long timestamp, int seconds)
        => Math.Abs(DateTime.UtcNow.toUnixTimeStamp() - timestamp) <= seconds * 1000L;
}
