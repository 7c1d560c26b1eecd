/*
 * Promotes reward codes into today's queue. AllocateAsync runs one call at a time and works out
 * the current local day and month as UTC ranges. It sends these ranges and the policy caps to the
 * repository, then wraps the promoted records it returns in a result.
 */
using BelnoTia.App.Configuration;
using BelnoTia.App.Data;
using BelnoTia.App.Models;

namespace BelnoTia.App.Services;

public sealed record DailyQueueAllocationResult(
    IReadOnlyList<RewardCodeRecord> PromotedRecords)
{
    /// <summary>
    /// Derived from the list, so the count always matches the records returned.
    /// </summary>
    public int PromotedCount => PromotedRecords.Count;
}

public sealed class DailyQueueAutomationService
{
    private readonly IRewardCodeRepository _repository;
    private readonly LocalCalendarService _calendar;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Unlike the cleanup gate, this lock waits, so overlapping callers each run the allocation in
    /// turn instead of being skipped.
    /// </summary>
    private readonly SemaphoreSlim _allocationLock = new(1, 1);

    public DailyQueueAutomationService(
        IRewardCodeRepository repository,
        LocalCalendarService calendar,
        TimeProvider? timeProvider = null)
    {
        _repository = repository;
        _calendar = calendar;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<DailyQueueAllocationResult> AllocateAsync(
        CancellationToken cancellationToken = default)
    {
        await _allocationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A single instant feeds both ranges, so the day and the month always come from the
            // same moment.
            var now = _timeProvider.GetUtcNow();
            var day = _calendar.GetDayUtcRange(now);
            var month = _calendar.GetMonthUtcRange(now);
            // Both caps go to the repository together with the day and month bounds: codes
            // queued per day, and redemptions per month.
            var request = new DailyQueueAllocationRequest(
                now,
                day.Start,
                day.End,
                month.Start,
                month.End,
                DailyTarget: RewardPolicy.DailyQueueTarget,
                MonthlyLimit: RewardPolicy.MonthlyRedemptionLimit);
            var promoted = await _repository
                .AllocateDailyQueueAsync(request, cancellationToken)
                .ConfigureAwait(false);
            return new DailyQueueAllocationResult(promoted);
        }
        finally
        {
            // Released in finally, so a repository failure does not block later allocations.
            _allocationLock.Release();
        }
    }
}
