/*
 * Checks optional Unix-second fire times: IsDue is true once the time is reached, and IsStale only
 * more than 120 seconds after it.
 */
namespace Remocon.Core;

public static class TimerRule
{
    public const long StaleSeconds = 120;

    public static bool IsDue(long? fireAt, long nowUnixSeconds) =>
        fireAt is { } due && nowUnixSeconds >= due;

    public static bool IsStale(long? fireAt, long nowUnixSeconds) =>
        fireAt is { } due && nowUnixSeconds - due > StaleSeconds;

    public static long NowUnixSeconds(System.DateTimeOffset now) => now.ToUnixTimeSeconds();
}
