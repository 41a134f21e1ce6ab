using CalvaVo.Core.Scheduling;

namespace CalvaVo.Tests;

public sealed class ScheduleTests
{
    private static readonly TimeSpan Zone = TimeSpan.FromHours(2);
    private static DateTimeOffset At(int day, int hour, int minute = 0) => new(2026, 3, day, hour, minute, 0, Zone);

    [Theory]
    [InlineData(ScheduleCadence.Daily, 10, 11, 2, false)]   // the next day, before the hour
    [InlineData(ScheduleCadence.Daily, 10, 11, 3, true)]    // at the hour
    [InlineData(ScheduleCadence.Daily, 10, 11, 4, true)]    // after the hour
    [InlineData(ScheduleCadence.Weekly, 10, 16, 4, false)]  // six days on is too early for weekly
    [InlineData(ScheduleCadence.Weekly, 10, 17, 3, true)]
    [InlineData(ScheduleCadence.Monthly, 10, 30, 4, false)]
    [InlineData(ScheduleCadence.Off, 1, 30, 4, false)]
    public void Due_once_the_hour_has_come_on_the_cadence_day(ScheduleCadence cadence, int lastDay, int day, int hour, bool due)
    {
        var config = new ScheduleConfig { Cadence = cadence, Hour = 3, LastRunUtc = At(lastDay, 3, 5).ToUniversalTime() };
        Assert.Equal(due, config.IsDue(At(day, hour)));
    }

    [Fact]
    public void Next_run_follows_the_cadence_and_is_never_in_the_past()
    {
        var daily = new ScheduleConfig { Cadence = ScheduleCadence.Daily, Hour = 3, LastRunUtc = At(10, 3, 5) };
        Assert.Equal(At(11, 3), daily.NextRun(At(10, 12)));
        var weekly = new ScheduleConfig { Cadence = ScheduleCadence.Weekly, Hour = 22, LastRunUtc = At(1, 22) };
        Assert.Equal(At(8, 22), weekly.NextRun(At(2, 9)));
        // Never run: today at the hour if it's still ahead, else now, since it is already due.
        var first = new ScheduleConfig { Cadence = ScheduleCadence.Monthly, Hour = 3 };
        Assert.True(first.IsDue(At(5, 3)));
        Assert.Equal(At(5, 4), first.NextRun(At(5, 4)));
        Assert.Equal(At(5, 3), first.NextRun(At(5, 1)));
        // Overdue: due now, not at the next coming hour.
        Assert.Equal(At(12, 9), daily.NextRun(At(12, 9)));
        Assert.Null(new ScheduleConfig { Cadence = ScheduleCadence.Off }.NextRun(At(5, 1)));
    }
}
