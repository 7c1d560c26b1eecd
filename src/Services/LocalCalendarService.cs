/*
 * Maps the current local day or month, in the time provider's zone, to a pair of UTC instants. A
 * range starts at local midnight of its first day and ends at local midnight of the next day or
 * month, so one range's End equals the next range's Start. ToUtc moves any boundary that daylight
 * saving skips.
 */
namespace BelnoTia.App.Services;

public readonly record struct UtcRange(DateTimeOffset Start, DateTimeOffset End);

public sealed class LocalCalendarService(TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public DateOnly CurrentLocalDate =>
        DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(_timeProvider.GetUtcNow(), _timeProvider.LocalTimeZone).DateTime);

    public UtcRange GetCurrentDayUtcRange() => GetDayUtcRange(_timeProvider.GetUtcNow());

    public UtcRange GetCurrentMonthUtcRange() => GetMonthUtcRange(_timeProvider.GetUtcNow());

    /// <summary>
    /// Each boundary is converted on its own, so a day that crosses a clock change spans 23 or 25
    /// hours of UTC.
    /// </summary>
    public UtcRange GetDayUtcRange(DateTimeOffset utcNow)
    {
        var localNow = TimeZoneInfo.ConvertTime(utcNow, _timeProvider.LocalTimeZone);
        // The Unspecified kind makes ConvertTimeToUtc read the value as a clock time in the
        // provider's zone.
        var localStart = DateTime.SpecifyKind(localNow.Date, DateTimeKind.Unspecified);
        return new UtcRange(ToUtc(localStart), ToUtc(localStart.AddDays(1)));
    }

    public UtcRange GetMonthUtcRange(DateTimeOffset utcNow)
    {
        var localNow = TimeZoneInfo.ConvertTime(utcNow, _timeProvider.LocalTimeZone);
        var localStart = DateTime.SpecifyKind(
            new DateTime(localNow.Year, localNow.Month, 1),
            DateTimeKind.Unspecified);
        return new UtcRange(ToUtc(localStart), ToUtc(localStart.AddMonths(1)));
    }

    private DateTimeOffset ToUtc(DateTime localBoundary)
    {
        if (_timeProvider.LocalTimeZone.IsInvalidTime(localBoundary))
        {
            // Spring-forward midnight is not a valid local start. Use the next valid instant
            // so that the boundary still belongs to the intended local day.
            do
            {
                // Example: if the clock jumps from 00:00 to 01:00, the boundary moves forward one
                // minute at a time until it reaches 01:00, the first valid local instant.
                localBoundary = localBoundary.AddMinutes(1);
            } while (_timeProvider.LocalTimeZone.IsInvalidTime(localBoundary));
        }

        return new DateTimeOffset(
            TimeZoneInfo.ConvertTimeToUtc(localBoundary, _timeProvider.LocalTimeZone),
            TimeSpan.Zero);
    }
}
