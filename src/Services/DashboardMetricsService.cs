/*
 * Computes six dashboard counts: scanned and redeemed codes over the last hour, the last 24 hours,
 * and the current local calendar month. The hour and 24-hour windows roll back from the current
 * instant, while the month uses the calendar's UTC range. All six repository queries start before
 * any is awaited, so they can overlap, and their results are read once all have finished.
 */
using BelnoTia.App.Data;

namespace BelnoTia.App.Services;

public sealed record DashboardMetrics(
    long ScannedLastHour,
    long ScannedLast24Hours,
    long ScannedThisMonth,
    long RedeemedLastHour,
    long RedeemedLast24Hours,
    long RedeemedThisMonth);

public sealed class DashboardMetricsService
{
    private readonly IRewardCodeRepository _repository;
    private readonly TimeProvider _timeProvider;
    private readonly LocalCalendarService _calendar;

    public DashboardMetricsService(
        IRewardCodeRepository repository,
        LocalCalendarService? calendar = null,
        TimeProvider? timeProvider = null)
    {
        _repository = repository;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // With no calendar given, one is built from the timeProvider argument as passed.
        _calendar = calendar ?? new LocalCalendarService(timeProvider);
    }

    /// <summary>
    /// Lets callers that have only a clock get a calendar that runs on the same TimeProvider.
    /// </summary>
    public DashboardMetricsService(
        IRewardCodeRepository repository,
        TimeProvider timeProvider)
        : this(repository, new LocalCalendarService(timeProvider), timeProvider)
    {
    }

    public async Task<DashboardMetrics> GetAsync(
        CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        // Rolling windows: at 15:30 UTC, hour is 14:30 and day is 15:30 on the previous day, while
        // the month range follows local calendar boundaries.
        var hour = now.AddHours(-1);
        var day = now.AddHours(-24);
        var month = _calendar.GetMonthUtcRange(now);

        // Each call starts its query at once; none is awaited before all six are running.
        var scannedHour = _repository.GetScannedCountSinceAsync(hour, cancellationToken);
        var scannedDay = _repository.GetScannedCountSinceAsync(day, cancellationToken);
        var scannedMonth = _repository.GetScannedCountBetweenAsync(
            month.Start, month.End, cancellationToken);
        var redeemedHour = _repository.GetRedeemedCountSinceAsync(hour, cancellationToken);
        var redeemedDay = _repository.GetRedeemedCountSinceAsync(day, cancellationToken);
        var redeemedMonth = _repository.GetRedeemedCountBetweenAsync(
            month.Start, month.End, cancellationToken);

        // Waits for all six queries, and throws if any of them failed.
        await Task.WhenAll(
                scannedHour,
                scannedDay,
                scannedMonth,
                redeemedHour,
                redeemedDay,
                redeemedMonth)
            .ConfigureAwait(false);

        // The tasks have already finished, so each await only reads its result, in the order of
        // the record's parameters.
        return new DashboardMetrics(
            await scannedHour.ConfigureAwait(false),
            await scannedDay.ConfigureAwait(false),
            await scannedMonth.ConfigureAwait(false),
            await redeemedHour.ConfigureAwait(false),
            await redeemedDay.ConfigureAwait(false),
            await redeemedMonth.ConfigureAwait(false));
    }
}
