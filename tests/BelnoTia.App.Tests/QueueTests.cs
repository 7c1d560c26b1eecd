/*
 * Drives queue allocation and the per-record status moves against a TestDatabase with a fake clock
 * and a fake browser launcher. The cases cover the daily target, the monthly limit, replacing a
 * failed code and opening a code through the browser. They also cover refused moves, the
 * visibility period for completed codes and manual queueing. Time only moves when a case advances
 * db.Time, so every expected timestamp is Start plus those advances.
 */
using BelnoTia.App.Models;
using BelnoTia.App.Services;
using static BelnoTia.App.Tests.TestDatabase;

namespace BelnoTia.App.Tests;

public sealed class QueueTests
{
    /// <summary>
    /// browserOpens decides whether the fake launcher reports success, which decides whether
    /// opening a code changes its state.
    /// </summary>
    private static QueueManagementService Queue(TestDatabase db, bool browserOpens = true) =>
        new(db.Repository, new FakeBrowserLauncher(browserOpens), db.Time);

    [Fact]
    public async Task Daily_target_queues_the_oldest_pending_codes_once_a_day()
    {
        using var db = new TestDatabase();
        await db.AddAsync(
            Record("NEWEST", scanned: Start.AddHours(-1)),
            Record("OLDEST", scanned: Start.AddHours(-3)),
            Record("UNSCANNED", imported: Start.AddHours(-2)),
            Record("LATER", scanned: Start.AddMinutes(-5)));
        // Pending codes are ranked by DateScanned, falling back to DateImported when the scan date
        // is missing. The order here is OLDEST (-3h), UNSCANNED (-2h), NEWEST (-1h), LATER (-5m).
        var automation = new DailyQueueAutomationService(db.Repository, new LocalCalendarService(db.Time), db.Time);

        var first = await automation.AllocateAsync();
        var again = await automation.AllocateAsync();
        db.Time.Advance(TimeSpan.FromDays(1));
        var nextDay = await automation.AllocateAsync();

        // Two codes are promoted per day in this setup, and DateQueued is the clock's time at
        // promotion.
        Assert.Equal(["OLDEST", "UNSCANNED"], await db.CodesAsync(first.PromotedRecords));
        Assert.All(first.PromotedRecords, record => Assert.Equal((RewardStatus.Queued, Start), (record.Status, record.DateQueued)));
        // A second allocation on the same local day promotes nothing, even though pending codes
        // remain.
        Assert.Equal(0, again.PromotedCount);
        Assert.Equal(["NEWEST", "LATER"], await db.CodesAsync(nextDay.PromotedRecords));
    }

    [Fact]
    public async Task Monthly_limit_counts_this_months_redemptions_and_every_queued_code()
    {
        using var db = new TestDatabase();
        var monthStart = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        // The limit counts 58 redemptions this month plus the code still queued from last month,
        // 59 in all. The redemption just before monthStart is not counted.
        await db.AddAsync(Enumerable.Range(0, 58)
            .Select(i => Record($"R{i}", RewardStatus.Redeemed, queued: monthStart, redeemed: monthStart.AddHours(i)))
            .Append(Record("QUEUED-LAST-MONTH", RewardStatus.Queued, queued: monthStart.AddDays(-3)))
            .Append(Record("REDEEMED-LAST-MONTH", RewardStatus.Redeemed, queued: monthStart.AddDays(-2), redeemed: monthStart.AddTicks(-1)))
            .Append(Record("P1", scanned: Start.AddHours(-2)))
            .Append(Record("P2", scanned: Start.AddHours(-1)))
            .ToArray());

        var result = await Queue(db).AllocateDailyAsync();

        // Only one slot remains, so only the older of P1 and P2 is promoted.
        Assert.Equal(["P1"], await db.CodesAsync(result.PromotedRecords));
    }

    [Fact]
    public async Task A_code_marked_failed_gets_a_replacement()
    {
        using var db = new TestDatabase();
        await db.AddAsync(
            Record("A", scanned: Start.AddHours(-3)),
            Record("B", scanned: Start.AddHours(-2)),
            Record("C", scanned: Start.AddHours(-1)));
        var queue = Queue(db);
        // This queues A and B, the two oldest, and leaves C pending.
        await queue.AllocateDailyAsync();
        var a = await db.GetAsync("A");
        Assert.True((await queue.OpenRewardAsync(a.RewardCodeId)).Succeeded);

        var result = await queue.MarkRedeemedAsFailedAsync(a.RewardCodeId);

        Assert.True(result.Succeeded);
        // Failing A frees a slot, and C, the next oldest pending code, is queued in its place.
        Assert.Equal(
            [("A", RewardStatus.Failed), ("B", RewardStatus.Queued), ("C", RewardStatus.Queued)],
            (await queue.GetVisibleAsync()).Select(record => (record.RewardCode, record.Status)));
    }

    [Fact]
    public async Task Opening_a_queued_code_marks_it_redeemed_only_when_the_browser_opens()
    {
        using var db = new TestDatabase();
        await db.AddAsync(Record("Q", RewardStatus.Queued, queued: Start), Record("DONE", RewardStatus.Redeemed, queued: Start, redeemed: Start));
        var queued = await db.GetAsync("Q");
        var launcher = new FakeBrowserLauncher(opens: false);

        var refused = await new QueueManagementService(db.Repository, launcher, db.Time).OpenRewardAsync(queued.RewardCodeId);
        Assert.False(refused.Succeeded);
        Assert.Equal(RewardStatus.Queued, (await db.GetAsync("Q")).Status);
        // The launch is attempted with the record's URL even though it then fails, and the status
        // stays Queued.
        Assert.Equal(["https://example.com/Q"], launcher.OpenedUrls);

        db.Time.Advance(TimeSpan.FromMinutes(1));
        var opened = await Queue(db).OpenRewardAsync(queued.RewardCodeId);
        var reopened = await Queue(db).OpenRewardAsync((await db.GetAsync("DONE")).RewardCodeId);

        Assert.Equal(QueueActionResult.Success(), opened);
        var redeemed = await db.GetAsync("Q");
        Assert.Equal((RewardStatus.Redeemed, Start.AddMinutes(1)), (redeemed.Status, redeemed.DateRedeemed));
        // Opening an already redeemed code still succeeds, but reports that nothing changed.
        Assert.Equal(QueueActionResult.Success(stateChanged: false), reopened);
    }

    [Fact]
    public async Task Status_moves_are_refused_when_the_record_is_not_in_the_from_status()
    {
        using var db = new TestDatabase();
        var redeemedAt = Start.AddHours(-1);
        await db.AddAsync(
            Record("F", RewardStatus.Failed, queued: Start.AddHours(-2), redeemed: redeemedAt) with { FailureDate = Start.AddMinutes(-30) },
            Record("Q", RewardStatus.Queued, queued: Start));
        var queue = Queue(db);
        var failed = await db.GetAsync("F");
        var queued = await db.GetAsync("Q");

        Assert.True((await queue.MarkFailedAsRedeemedAsync(failed.RewardCodeId)).Succeeded);
        var repaired = await db.GetAsync("F");
        // The repair keeps the original DateRedeemed, clears FailureDate and stamps
        // LastStatusChanged with the current time.
        Assert.Equal((RewardStatus.Redeemed, redeemedAt, null, Start), (repaired.Status, repaired.DateRedeemed, repaired.FailureDate, repaired.LastStatusChanged));

        // A repeat is refused because F is no longer Failed. The next two calls are refused
        // because Q is Queued, not Redeemed or Pending.
        Assert.False((await queue.MarkFailedAsRedeemedAsync(failed.RewardCodeId)).Succeeded);
        Assert.False((await queue.MarkRedeemedAsFailedAsync(queued.RewardCodeId)).Succeeded);
        Assert.False((await queue.PromotePendingAsync(queued.RewardCodeId)).Succeeded);
        Assert.Equal(RewardStatus.Queued, (await db.GetAsync("Q")).Status);
    }

    [Fact]
    public async Task Cleanup_waits_for_the_visibility_period_but_purge_removes_every_completed_code()
    {
        using var db = new TestDatabase();
        await db.AddAsync(
            Record("OLD", RewardStatus.Redeemed, queued: Start.AddHours(-1), redeemed: Start.AddMinutes(-2), changed: Start.AddMinutes(-2)),
            Record("RECENT", RewardStatus.Failed, queued: Start.AddHours(-1), changed: Start.AddMinutes(-1)),
            Record("WAITING", RewardStatus.Queued, queued: Start.AddHours(-1), changed: Start.AddHours(-1)));
        var queue = Queue(db);

        // OLD changed two minutes ago and is removed. RECENT changed one minute ago and stays.
        Assert.Equal(1, await queue.CleanupExpiredAsync());
        Assert.Equal(["RECENT", "WAITING"], await db.CodesAsync(await queue.GetVisibleAsync()));
        // Cleanup stamps DateRemovedFromQueue rather than deleting the row.
        Assert.Equal(Start, (await db.GetAsync("OLD")).DateRemovedFromQueue);

        // Purge also takes RECENT, the completed code still inside its visibility period, and
        // leaves the Queued code alone.
        Assert.Equal(1, await queue.PurgeCompletedAsync());
        Assert.Equal(["WAITING"], await db.CodesAsync(await queue.GetVisibleAsync()));
    }

    [Fact]
    public async Task Pending_codes_are_queued_by_id_or_oldest_first()
    {
        using var db = new TestDatabase();
        await db.AddAsync(
            Record("X", scanned: Start.AddHours(-1)),
            Record("Y", imported: Start.AddHours(-2)),
            Record("Z", scanned: Start.AddHours(-3)));
        var queue = Queue(db);

        Assert.True((await queue.PromotePendingAsync((await db.GetAsync("X")).RewardCodeId)).Succeeded);
        db.Time.Advance(TimeSpan.FromMinutes(1));
        // Z is oldest by scan time (-3h). Y has only an import time (-2h) and comes next.
        var oldest = await queue.QueueOldestPendingAsync();
        db.Time.Advance(TimeSpan.FromMinutes(1));
        var next = await queue.QueueOldestPendingAsync();
        var none = await queue.QueueOldestPendingAsync();

        Assert.Equal(("Z", RewardStatus.Queued, Start.AddMinutes(1)), (oldest!.RewardCode, oldest.Status, oldest.DateQueued));
        Assert.Equal("Y", next!.RewardCode);
        // When no pending code is left, the result is null rather than an exception.
        Assert.Null(none);
        // The visible queue follows DateQueued: X at Start, Z a minute later, Y two minutes later.
        Assert.Equal(["X", "Z", "Y"], await db.CodesAsync(await queue.GetVisibleAsync()));
    }
}
