/*
 * Carries out the user's queue actions on reward codes through the repository and reports each one
 * as a QueueActionResult, so expected conflicts do not throw. Status changes go through repository
 * calls that return false when the record is no longer in the expected state, and that false
 * becomes a Failure message. After a redeemed/failed correction succeeds, the daily allocation
 * runs again; any allocation error is logged rather than returned. Cleanup and allocation are
 * handed to their own services.
 */
using BelnoTia.App.Data;
using BelnoTia.App.Models;

namespace BelnoTia.App.Services;

public sealed record QueueActionResult(bool Succeeded, bool StateChanged, string? ErrorMessage)
{
    /// <summary>
    /// StateChanged tells the caller whether stored data changed, so it can skip a refresh; a
    /// failure never reports a change.
    /// </summary>
    public static QueueActionResult Success(bool stateChanged = true) => new(true, stateChanged, null);
    public static QueueActionResult Failure(string message) => new(false, false, message);
}

public sealed class QueueManagementService(
    IRewardCodeRepository repository,
    IRewardBrowserLauncher browserLauncher,
    DailyQueueAutomationService dailyQueueAutomation,
    TimeProvider? timeProvider = null,
    IApplicationLogger? logger = null,
    CompletedQueueCleanupService? cleanupService = null)
{
    private readonly IRewardCodeRepository _repository = repository;
    private readonly IRewardBrowserLauncher _browserLauncher = browserLauncher;
    private readonly DailyQueueAutomationService _dailyQueueAutomation =
        dailyQueueAutomation;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private readonly IApplicationLogger _logger = logger ?? NullApplicationLogger.Instance;
    /// <summary>
    /// The default cleanup service gets the same repository and the same time provider argument.
    /// </summary>
    private readonly CompletedQueueCleanupService _cleanupService = cleanupService ??
        new CompletedQueueCleanupService(repository, timeProvider);

    /// <summary>
    /// This convenience constructor builds the daily allocation from a LocalCalendarService on the
    /// same time provider and leaves the logger and cleanup service at their defaults.
    /// </summary>
    public QueueManagementService(
        IRewardCodeRepository repository,
        IRewardBrowserLauncher browserLauncher,
        TimeProvider? timeProvider = null)
        : this(
            repository,
            browserLauncher,
            new DailyQueueAutomationService(
                repository,
                new LocalCalendarService(timeProvider),
                timeProvider),
            timeProvider,
            null)
    {
    }

    public Task<IReadOnlyList<RewardCodeRecord>> GetVisibleAsync(CancellationToken cancellationToken = default) =>
        _repository.GetVisibleInQueueAsync(cancellationToken);

    public async Task<QueueActionResult> PromotePendingAsync(long rewardCodeId, CancellationToken cancellationToken = default) =>
        await _repository.PromotePendingToQueuedAsync(
            rewardCodeId,
            _timeProvider.GetUtcNow(),
            cancellationToken).ConfigureAwait(false)
            ? QueueActionResult.Success()
            : QueueActionResult.Failure("The reward is no longer pending.");

    public Task<RewardCodeRecord?> QueueOldestPendingAsync(
        CancellationToken cancellationToken = default) =>
        _repository.QueueOldestPendingAsync(
            _timeProvider.GetUtcNow(),
            cancellationToken);

    public Task<DailyQueueAllocationResult> AllocateDailyAsync(
        CancellationToken cancellationToken = default) =>
        _dailyQueueAutomation.AllocateAsync(cancellationToken);

    /// <summary>
    /// Order matters: the record is read, then the URL is opened, and only after that is a Queued
    /// record marked Redeemed; if the URL cannot be opened, nothing changes.
    /// </summary>
    public async Task<QueueActionResult> OpenRewardAsync(long rewardCodeId, CancellationToken cancellationToken = default)
    {
        var record = await _repository.GetByIdAsync(rewardCodeId, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return QueueActionResult.Failure("The reward could not be found.");
        }

        if (!await _browserLauncher.TryOpenAsync(record.Url, cancellationToken).ConfigureAwait(false))
        {
            return QueueActionResult.Failure("Windows could not open the reward URL.");
        }

        // A record in any other status can still be reopened, with success reported but no state
        // change.
        if (record.Status != RewardStatus.Queued)
        {
            return QueueActionResult.Success(stateChanged: false);
        }

        // False here means the status changed after the read; by then the browser has already
        // opened.
        return await _repository.MarkQueuedAsRedeemedAsync(
            rewardCodeId,
            _timeProvider.GetUtcNow(),
            cancellationToken).ConfigureAwait(false)
            ? QueueActionResult.Success()
            : QueueActionResult.Failure("The reward changed before it could be marked redeemed. Refresh the queue.");
    }

    public async Task<QueueActionResult> MarkRedeemedAsFailedAsync(
        long rewardCodeId,
        CancellationToken cancellationToken = default)
    {
        var failedAt = _timeProvider.GetUtcNow();
        var changed = await _repository.MarkRedeemedAsFailedAsync(
            rewardCodeId,
            failedAt,
            cancellationToken).ConfigureAwait(false);

        if (!changed)
        {
            return QueueActionResult.Failure("The reward is no longer in the redeemed state.");
        }

        // The status change has already succeeded, so an allocation problem must not turn this
        // result into a failure.
        await TryAllocateReplacementAsync(
            "Redeemed to Failed replacement allocation",
            cancellationToken).ConfigureAwait(false);

        return QueueActionResult.Success();
    }

    public async Task<QueueActionResult> MarkFailedAsRedeemedAsync(
        long rewardCodeId,
        CancellationToken cancellationToken = default)
    {
        var repairedAt = _timeProvider.GetUtcNow();
        var changed = await _repository.MarkFailedAsRedeemedAsync(
            rewardCodeId,
            repairedAt,
            cancellationToken).ConfigureAwait(false);

        if (!changed)
        {
            return QueueActionResult.Failure("The reward is no longer in the failed state.");
        }

        // Allocation also runs again after this correction, under its own log context.
        await TryAllocateReplacementAsync(
            "Failed to Redeemed allocation recheck",
            cancellationToken).ConfigureAwait(false);

        return QueueActionResult.Success();
    }

    public Task<int> PurgeCompletedAsync(CancellationToken cancellationToken = default)
    {
        return _cleanupService.CleanupAllVisibleCompletedAsync(cancellationToken);
    }

    public Task<int> CleanupExpiredAsync(CancellationToken cancellationToken = default) =>
        _cleanupService.CleanupExpiredAsync(cancellationToken);

    private async Task TryAllocateReplacementAsync(
        string context,
        CancellationToken cancellationToken)
    {
        // Every error except cancellation is logged and swallowed; cancellation still reaches the
        // caller.
        try
        {
            await _dailyQueueAutomation
                .AllocateAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogException(context, exception);
        }
    }
}
