/*
 * Persistence contract for reward code records: single and batch inserts, lookups by id, code or
 * status, bulk save, deletion, named status transitions, queue allocation and cleanup, and scanned
 * or redeemed counts over time ranges. Every method is asynchronous and accepts an optional
 * cancellation token.
 */
using BelnoTia.App.Models;

namespace BelnoTia.App.Data;

public interface IRewardCodeRepository
{
    Task<bool> InsertAsync(RewardCodeRecord record, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string rewardCode, CancellationToken cancellationToken = default);
    Task<RewardCodeRecord?> GetByIdAsync(long rewardCodeId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RewardCodeRecord>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(RewardCodeRecord record, CancellationToken cancellationToken = default);
    Task SaveAllAsync(IReadOnlyCollection<RewardCodeRecord> records, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(long rewardCodeId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RewardCodeRecord>> GetVisibleInQueueAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The transition methods take the change time as an argument, so the caller supplies the
    /// timestamp instead of the implementation reading a clock, and each returns a boolean result.
    /// </summary>
    Task<bool> PromotePendingToQueuedAsync(long rewardCodeId, DateTimeOffset changedAtUtc, CancellationToken cancellationToken = default);
    Task<RewardCodeRecord?> QueueOldestPendingAsync(DateTimeOffset changedAtUtc, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the single-record queue methods, daily allocation takes all its inputs in one request
    /// object and returns a list of records.
    /// </summary>
    Task<IReadOnlyList<RewardCodeRecord>> AllocateDailyQueueAsync(
        DailyQueueAllocationRequest request,
        CancellationToken cancellationToken = default);
    Task<bool> MarkQueuedAsRedeemedAsync(long rewardCodeId, DateTimeOffset changedAtUtc, CancellationToken cancellationToken = default);
    Task<bool> MarkRedeemedAsFailedAsync(long rewardCodeId, DateTimeOffset changedAtUtc, CancellationToken cancellationToken = default);
    Task<bool> MarkFailedAsRedeemedAsync(long rewardCodeId, DateTimeOffset changedAtUtc, CancellationToken cancellationToken = default);
    Task<int> PurgeCompletedFromQueueAsync(DateTimeOffset changedAtUtc, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike purge, cleanup takes a cutoff in addition to the change time, and both return an int
    /// count.
    /// </summary>
    Task<int> CleanupCompletedFromQueueAsync(DateTimeOffset cutoffUtc, DateTimeOffset removedAtUtc, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RewardCodeRecord>> GetByStatusAsync(RewardStatus status, CancellationToken cancellationToken = default);
    Task<long> GetScannedCountSinceAsync(DateTimeOffset sinceUtc, CancellationToken cancellationToken = default);
    Task<long> GetRedeemedCountSinceAsync(DateTimeOffset sinceUtc, CancellationToken cancellationToken = default);
    /// <summary>
    /// The Between variants take both a start and an end bound, while the Since variants take only
    /// a lower one, and all four return a long count.
    /// </summary>
    Task<long> GetScannedCountBetweenAsync(
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        CancellationToken cancellationToken = default);
    Task<long> GetRedeemedCountBetweenAsync(
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        CancellationToken cancellationToken = default);
    Task<IReadOnlySet<string>> InsertBatchAsync(
        IReadOnlyCollection<RewardCodeRecord> records,
        CancellationToken cancellationToken = default);
}
