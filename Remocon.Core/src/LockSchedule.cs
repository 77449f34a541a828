/*
 * Holds one optional lock window per weekday, Monday first, in minutes from midnight, where an end
 * before the start runs into the next day. ActiveInterval finds the window covering a wall-clock
 * time, either today's or a wrapping window from yesterday. ActiveWindowInfo turns that window's
 * end into Unix seconds for a given zone, stepping past daylight-saving gaps. Equality and hashing
 * compare the days in order.
 */
namespace Remocon.Core;

/// <summary>1日のロックの時間の枠（日の始まりからの分。End が Start より前なら次の日まで続く）</summary>
public readonly record struct LockWindow(int Start, int End)
{
    /// <summary>いちばん長い枠（分）</summary>
    public const int MaxMinutes = 12 * 60;

    /// <summary>枠の長さ（分）</summary>
    public int Minutes => ((End - Start) % 1440 + 1440) % 1440;
}

/// <summary>7 日分のロックの枠（月曜 = 0 … 日曜 = 6、枠のない日は null）</summary>
public sealed class LockSchedule : IEquatable<LockSchedule>
{
    public IReadOnlyList<LockWindow?> Days { get; }

    public LockSchedule(IEnumerable<LockWindow?> days)
    {
        // Copied to an array, so later changes to the caller's sequence do not reach the schedule;
        // the count is not forced to seven.
        Days = days.ToArray();
    }

    /// <summary>曜日ごとの枠が1つも無ければ、登録していないのと同じにする</summary>
    public bool IsEmpty => Days.All(d => d is null);

    /// <summary>枠のない 7 日</summary>
    public static LockSchedule Empty => new(new LockWindow?[7]);

    /// <summary>DayOfWeek（Sunday = 0 … Saturday = 6）を月曜 = 0 … 日曜 = 6 に直す</summary>
    public static int DayIndex(DayOfWeek day) => ((int)day + 6) % 7;

    /// <summary>長さ 0 か、長すぎる枠があるか</summary>
    public bool HasInvalidWindow => Days.Any(w =>
        w is { } win && (win.Minutes == 0 || win.Minutes > LockWindow.MaxMinutes));

    /// <summary>いまロック中の枠の始まりと終わり（前の日から続く枠も含む）。ロック中でなければ null。</summary>
    public (DateTime Start, DateTime End)? ActiveInterval(DateTime now)
    {
        var today = DayIndex(now.DayOfWeek);
        var yesterday = (today + 6) % 7;
        var date = now.Date;

        // Seconds are dropped, so a window starts and ends on whole minutes.
        var m = now.Hour * 60 + now.Minute;

        // A window whose Start equals End is treated as none.
        if (Window(today) is { } w && w.Start != w.End)
        {
            if (w.Start < w.End)
            {
                // Example: 540 to 1020 (9:00 to 17:00) at 10:30 gives m 630, so the interval is
                // today 9:00 to 17:00.
                if (w.Start <= m && m < w.End)
                    return (date.AddMinutes(w.Start), date.AddMinutes(w.End));
            }
            else if (m >= w.Start)
                return (date.AddMinutes(w.Start), date.AddMinutes(1440 + w.End));
        }
        // Example: yesterday 1320 to 360 at 05:00 gives m 300 < 360, so the interval starts
        // yesterday at 22:00 and ends today at 6:00. Today's window is checked first and wins if
        // both match.
        if (Window(yesterday) is { } y && y.Start != y.End && y.End < y.Start && m < y.End)
            return (date.AddMinutes(y.Start - 1440), date.AddMinutes(y.End));
        return null;
    }

    /// <summary>
    /// ロック中なら、終わりの Unix 時刻（秒）と、枠が始まった日の番号。ロック中でなければ null。
    /// </summary>
    public (long UntilUnix, int Day)? ActiveWindowInfo(DateTime now, TimeZoneInfo zone)
    {
        var interval = ActiveInterval(now);
        if (interval is null)
            return null;
        var (wallStart, wallEnd) = interval.Value;

        // 夏時間の切り替えでない時刻は、ある時刻まで進める
        var localEnd = DateTime.SpecifyKind(wallEnd, DateTimeKind.Unspecified);
        // A wall-clock end that does not exist in the zone is moved forward a minute at a time,
        // for at most 1440 steps.
        if (zone.IsInvalidTime(localEnd))
            for (var i = 0; i < 1440 && zone.IsInvalidTime(localEnd); i++)
                localEnd = localEnd.AddMinutes(1);

        // For a repeated wall time, subtracting the largest offset gives the earlier of its two
        // UTC instants.
        var until = zone.IsAmbiguousTime(localEnd)
            ? DateTime.SpecifyKind(localEnd - zone.GetAmbiguousTimeOffsets(localEnd).Max(), DateTimeKind.Utc)
            : TimeZoneInfo.ConvertTimeToUtc(localEnd, zone);

        var untilUnix = new DateTimeOffset(DateTime.SpecifyKind(until, DateTimeKind.Utc), TimeSpan.Zero).ToUnixTimeSeconds();
        // The day is the start's weekday, so a window carried over from yesterday reports
        // yesterday's index.
        return (untilUnix, DayIndex(wallStart.DayOfWeek));
    }

    /// <summary>
    /// An index past the end of a list shorter than seven gives null, the same as a day with no
    /// window.
    /// </summary>
    private LockWindow? Window(int index) =>
        index >= 0 && index < Days.Count ? Days[index] : null;

    /// <inheritdoc />
    public bool Equals(LockSchedule? other) =>
        other is not null && Days.SequenceEqual(other.Days);

    /// <inheritdoc />
    public override bool Equals(object? obj) =>
        Equals(obj as LockSchedule);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Adds days in the same order that Equals compares them, so equal schedules hash alike.
        var hash = new HashCode();
        foreach (var d in Days) hash.Add(d);
        return hash.ToHashCode();
    }
}
