/*
 * Tests LockSchedule, which holds seven optional LockWindow entries indexed from Monday as 0, each
 * with a start and end in minutes after midnight. ActiveInterval returns the start and end of the
 * window covering a moment, or null. The start is inclusive and the end exclusive, and an end
 * earlier than the start runs past midnight. HasInvalidWindow flags zero-length windows and
 * windows longer than twelve hours.
 */
using Remocon.Core;

namespace Remocon.Core.Tests;

/// <summary>強制オフの曜日の枠</summary>
public class LockScheduleTests
{
    // 2026-12-14 is a Monday (index 0).
    private static readonly DateTime Monday = new(2026, 12, 14);

    /// <summary>
    /// Builds a schedule with only one day set, leaving the other six null.
    /// </summary>
    private static LockSchedule On(int day, LockWindow window)
    {
        var days = new LockWindow?[7];
        days[day] = window;
        return new LockSchedule(days);
    }

    [Fact]
    public void SameDayWindowHoldsFromStartUntilEnd()
    {
        var schedule = On(0, new LockWindow(600, 660));
        Assert.Null(schedule.ActiveInterval(Monday.AddMinutes(599)));
        Assert.Equal((Monday.AddMinutes(600), Monday.AddMinutes(660)), schedule.ActiveInterval(Monday.AddMinutes(630)));
        Assert.Null(schedule.ActiveInterval(Monday.AddMinutes(660)));
    }

    [Fact]
    public void OvernightWindowRunsIntoTheNextDayAndKeepsItsStartDay()
    {
        var schedule = On(0, new LockWindow(1320, 360));
        var tuesdayEarly = Monday.AddDays(1).AddMinutes(120);
        // Monday 1320 to 360 runs from 22:00 to Tuesday 06:00, which is 1440 + 360 minutes after
        // Monday midnight. At Tuesday 02:00 the reported interval still starts on Monday.
        Assert.Equal((Monday.AddMinutes(1320), Monday.AddMinutes(1440 + 360)), schedule.ActiveInterval(tuesdayEarly));
        Assert.Null(schedule.ActiveInterval(Monday.AddDays(1).AddMinutes(360)));

        var info = schedule.ActiveWindowInfo(tuesdayEarly, TimeZoneInfo.Utc);
        // ActiveWindowInfo gives the end as Unix seconds in the given time zone, paired with the
        // window's start day index, 0 for Monday.
        Assert.Equal((new DateTimeOffset(Monday.AddMinutes(1440 + 360), TimeSpan.Zero).ToUnixTimeSeconds(), 0), info);
    }

    [Fact]
    public void ZeroLengthWindowIsNeverActiveAndIsInvalid()
    {
        var schedule = On(0, new LockWindow(600, 600));
        Assert.Null(schedule.ActiveInterval(Monday.AddMinutes(600)));
        Assert.True(schedule.HasInvalidWindow);
    }

    [Fact]
    public void WindowsLongerThanTwelveHoursAreInvalid()
    {
        // 1200 to 480 is 20:00 to 08:00, exactly 720 minutes, which is still allowed. One more
        // minute makes 721 and the window becomes invalid.
        Assert.False(On(3, new LockWindow(1200, 480)).HasInvalidWindow);
        Assert.True(On(3, new LockWindow(1200, 481)).HasInvalidWindow);
        Assert.True(LockSchedule.Empty.IsEmpty);
        Assert.False(On(3, new LockWindow(0, 1)).IsEmpty);
    }
}
