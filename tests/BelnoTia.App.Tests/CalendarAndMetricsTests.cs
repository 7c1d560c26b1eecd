/*
 * Checks the time windows behind the dashboard counts and the UTC ranges of the local calendar.
 * The first case seeds scans and redemptions on each side of every window's start and compares the
 * six counts that DashboardMetricsService returns. The second case builds a zone whose
 * spring-forward skips local midnight. It then checks the day and month ranges that
 * LocalCalendarService derives from the fake clock. Records come from TestDatabase's Record helper
 * and are placed relative to its Start instant.
 */
using BelnoTia.App.Models;
using BelnoTia.App.Services;
using Microsoft.Extensions.Time.Testing;
using static BelnoTia.App.Tests.TestDatabase;

namespace BelnoTia.App.Tests;

public sealed class CalendarAndMetricsTests
{
    [Fact]
    public async Task Dashboard_counts_include_each_windows_start_and_leave_out_what_is_before_it()
    {
        using var db = new TestDatabase();
        var monthStart = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        // Each pair sits on both sides of a boundary: one record on the window's first instant,
        // which must count, and one a tick earlier, which must not. S-DAY-START lies exactly 24
        // hours back, so the day window is the last 24 hours rather than the calendar day.
        // R-FAILED shares R-HOUR's time but has Failed status.
        await db.AddAsync(
            Record("S-HOUR", scanned: Start.AddHours(-1)),
            Record("S-DAY", scanned: Start.AddHours(-1).AddTicks(-1)),
            Record("S-DAY-START", scanned: Start.AddHours(-24)),
            Record("S-MONTH", scanned: monthStart),
            Record("S-LAST-MONTH", scanned: monthStart.AddTicks(-1)),
            Record("R-HOUR", RewardStatus.Redeemed, redeemed: Start.AddMinutes(-59)),
            Record("R-FAILED", RewardStatus.Failed, redeemed: Start.AddMinutes(-59)),
            Record("R-DAY", RewardStatus.Redeemed, redeemed: Start.AddHours(-23)),
            Record("R-MONTH", RewardStatus.Redeemed, redeemed: Start.AddHours(-24).AddTicks(-1)),
            Record("R-LAST-MONTH", RewardStatus.Redeemed, redeemed: monthStart.AddTicks(-1)));

        var metrics = await new DashboardMetricsService(db.Repository, db.Time).GetAsync();

        // The scan counts are 1 in the hour (S-HOUR), 3 in the day (adding S-DAY and S-DAY-START)
        // and 4 in the month (adding S-MONTH). The redemption counts are 1, 2 (adding R-DAY) and 3
        // (adding R-MONTH). R-FAILED and both LAST-MONTH records are counted nowhere.
        Assert.Equal(new DashboardMetrics(1, 3, 4, 1, 2, 3), metrics);
    }

    [Fact]
    public void Day_and_month_ranges_start_at_the_first_valid_local_time_across_a_spring_forward_at_midnight()
    {
        // Local midnight jumps to 01:00 on the last Sunday of March (2026-03-29), from UTC+1 to UTC+2.
        var zone = TimeZoneInfo.CreateCustomTimeZone(
            "Test/MidnightDst",
            TimeSpan.FromHours(1),
            "Midnight DST",
            "Midnight Standard",
            "Midnight Daylight",
            [
                TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                    DateTime.MinValue.Date,
                    DateTime.MaxValue.Date,
                    TimeSpan.FromHours(1),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 0, 0, 0), 3, 5, DayOfWeek.Sunday),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday))
            ]);
        // 10:00 UTC is 12:00 local at UTC+2, so the current local date is already March 29.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 3, 29, 10, 0, 0, TimeSpan.Zero));
        time.SetLocalTimeZone(zone);
        var calendar = new LocalCalendarService(time);

        var day = calendar.GetCurrentDayUtcRange();
        var month = calendar.GetCurrentMonthUtcRange();

        Assert.Equal(new DateOnly(2026, 3, 29), calendar.CurrentLocalDate);
        // Local midnight on the 29th does not exist, so the day starts at 01:00 at +02:00, which
        // is 23:00 UTC on the 28th. It ends at the next local midnight: 00:00 at +02:00, which is
        // 22:00 UTC on the 29th.
        Assert.Equal(new UtcRange(Utc(2026, 3, 28, 23), Utc(2026, 3, 29, 22)), day);
        // March 1 is still at UTC+1, so the month starts at 23:00 UTC on February 28. April 1 is
        // at UTC+2, so the month ends at 22:00 UTC on March 31.
        Assert.Equal(new UtcRange(Utc(2026, 2, 28, 23), Utc(2026, 3, 31, 22)), month);
    }

    private static DateTimeOffset Utc(int year, int month, int day, int hour) => new(year, month, day, hour, 0, 0, TimeSpan.Zero);
}
