/*
 * Removes completed reward codes from the queue through the repository, either those past the
 * visibility period or all visible ones. Both operations share one gate with a zero wait, so a
 * call that overlaps a running cleanup returns 0 at once. The current time comes from the injected
 * TimeProvider.
 */
using BelnoTia.App.Data;

namespace BelnoTia.App.Services;

public sealed class CompletedQueueCleanupService
{
    /// <summary>
    /// Completed codes stay visible this long; at 12:10 the cleanup cutoff is 12:08.
    /// </summary>
    public static readonly TimeSpan VisibilityPeriod = TimeSpan.FromMinutes(2);

    private readonly IRewardCodeRepository _repository;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CompletedQueueCleanupService(
        IRewardCodeRepository repository,
        TimeProvider? timeProvider = null)
    {
        _repository = repository;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public Task<int> CleanupExpiredAsync(
        CancellationToken cancellationToken = default) =>
        RunExclusiveAsync(now => _repository.CleanupCompletedFromQueueAsync(
            now - VisibilityPeriod,
            now,
            cancellationToken), cancellationToken);

    public Task<int> CleanupAllVisibleCompletedAsync(
        CancellationToken cancellationToken = default) =>
        RunExclusiveAsync(now => _repository.PurgeCompletedFromQueueAsync(now, cancellationToken), cancellationToken);

    private async Task<int> RunExclusiveAsync(
        Func<DateTimeOffset, Task<int>> operation,
        CancellationToken cancellationToken)
    {
        // With a zero timeout, a second caller returns 0 at once rather than waiting, which
        // callers cannot tell apart from a run that cleaned nothing.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return 0;
        try
        {
            // The time is read only after the gate is held, so the cutoff reflects when the
            // operation actually runs.
            return await operation(_timeProvider.GetUtcNow()).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
