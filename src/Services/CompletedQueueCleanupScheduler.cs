/*
 * Runs the completed-queue cleanup on a periodic timer in the background until the scheduler is
 * disposed. Start launches the loop once, and each tick calls the cleanup service. When a tick
 * removes rows, the optional callback receives the count. Errors in one tick are logged and the
 * loop carries on; cancellation from Dispose ends the loop quietly.
 */
namespace BelnoTia.App.Services;

public sealed class CompletedQueueCleanupScheduler : IDisposable
{
    private readonly CompletedQueueCleanupService _cleanupService;
    private readonly IApplicationLogger _logger;
    /// <summary>
    /// Called only when a tick removed at least one row, with that count.
    /// </summary>
    private readonly Func<int, Task>? _completed;
    private readonly TimeSpan? _interval;
    private readonly CancellationTokenSource _cancellation;
    private Task? _runTask;

    public CompletedQueueCleanupScheduler(
        CompletedQueueCleanupService cleanupService,
        IApplicationLogger logger,
        Func<int, Task>? completed = null,
        TimeSpan? interval = null)
    {
        _cleanupService = cleanupService;
        _logger = logger;
        _completed = completed;
        _interval = interval;
        _cancellation = new CancellationTokenSource();
    }

    public void Start()
    {
        // The ??= makes repeated Start calls reuse the first loop instead of starting a second
        // one.
        _runTask ??= RunAsync(_cancellation.Token);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // With no interval given, the period is 20 seconds, and the first cleanup runs after one
        // full period, not at Start.
        using var timer = new PeriodicTimer(_interval ?? TimeSpan.FromSeconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    var cleaned = await _cleanupService
                        .CleanupExpiredAsync(cancellationToken)
                        .ConfigureAwait(false);
                    if (cleaned > 0 && _completed is not null)
                        await _completed(cleaned).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Only non-cancellation errors reach this point, and after logging, the next
                    // tick runs as usual.
                    _logger.LogException("Automatic completed Queue cleanup", exception);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Application shutdown cancels the periodic cleanup loop.
        }
    }

    public void Dispose()
    {
        // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which RunAsync
        // catches to end the loop.
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
