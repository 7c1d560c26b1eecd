/*
 * Covers three background pieces used at startup: the cleanup scheduler, the refresh coordinator
 * and the file logger. The scheduler must keep ticking after its callback throws, and it passes
 * each tick's removal count to the callback. The coordinator must refuse a run while another is
 * still in progress. The logger must write the context, the outer exception and each inner
 * exception, numbered outward.
 */
using BelnoTia.App.Models;
using BelnoTia.App.Services;
using static BelnoTia.App.Tests.TestDatabase;

namespace BelnoTia.App.Tests;

public sealed class StartupServicesTests
{
    [Fact]
    public async Task Cleanup_scheduler_reports_what_it_removed_and_keeps_going_after_a_failed_tick()
    {
        using var db = new TestDatabase();
        await db.AddAsync(Done("FIRST"));
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // scheduler's thread when the result is set.
        var secondTick = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var calls = 0;
        using var scheduler = new CompletedQueueCleanupScheduler(
            new CompletedQueueCleanupService(db.Repository, db.Time),
            db.Logger,
            async removed =>
            {
                // Interlocked is used because the callback runs on the scheduler's threads. Only
                // the first call throws. It first adds two more completed codes, so the next tick
                // has exactly two to remove.
                if (Interlocked.Increment(ref calls) == 1)
                {
                    await db.AddAsync(Done("SECOND"), Done("THIRD"));
                    throw new InvalidOperationException("The first callback fails.");
                }

                secondTick.TrySetResult(removed);
            },
            TimeSpan.FromMilliseconds(20));

        scheduler.Start();

        // The second tick reports 2, which shows the scheduler survived the thrown callback. The
        // wait is capped at ten seconds so a stalled scheduler fails instead of hanging.
        Assert.Equal(2, await secondTick.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // The failed callback is logged once, under the scheduler's context.
        Assert.Equal(["Automatic completed Queue cleanup"], db.Logger.Contexts);
        Assert.All(await db.Repository.GetAllAsync(), record => Assert.Equal(Start, record.DateRemovedFromQueue));
    }

    [Fact]
    public async Task Refresh_coordinator_refuses_an_overlapping_run()
    {
        var coordinator = new QueueRefreshCoordinator();
        var release = new TaskCompletionSource();

        // The first run stays in progress until release completes.
        var first = coordinator.TryRunAsync(() => release.Task);
        // Awaited while the first run is still pending, so it returns false without invoking its
        // delegate.
        var overlapping = await coordinator.TryRunAsync(() => Task.CompletedTask);
        release.SetResult();

        Assert.False(overlapping);
        Assert.True(await first);
        // After the first run finishes, a new run is accepted again.
        Assert.True(await coordinator.TryRunAsync(() => Task.CompletedTask));
    }

    [Fact]
    public void File_logger_writes_an_entry_with_each_inner_exception()
    {
        var folder = Path.Combine(Path.GetTempPath(), "belnotia-tests", Guid.NewGuid().ToString("N"));
        var logPath = Path.Combine(folder, "logs", "belnotia.log");
        // The logs subfolder does not exist yet, so this also exercises creating the directory.
        var logger = new FileApplicationLogger(logPath);

        logger.LogException(
            "Spreadsheet import",
            new InvalidOperationException("outer", new IOException("middle", new FormatException("innermost"))));
        var text = File.ReadAllText(logPath);
        // The folder is deleted before the assertions run, so a failed assertion does not leave it
        // behind.
        Directory.Delete(folder, recursive: true);

        Assert.Contains("Context: Spreadsheet import", text);
        Assert.Contains("Exception message: outer", text);
        Assert.Contains("Inner exception 1 type: System.IO.IOException", text);
        Assert.Contains("Inner exception 2 message: innermost", text);
    }

    /// <summary>
    /// The last change is five minutes before Start, so the code is already past the visibility
    /// period that cleanup waits for.
    /// </summary>
    private static RewardCodeRecord Done(string code) =>
        Record(code, RewardStatus.Redeemed, queued: Start.AddHours(-1), redeemed: Start.AddMinutes(-5), changed: Start.AddMinutes(-5));
}
