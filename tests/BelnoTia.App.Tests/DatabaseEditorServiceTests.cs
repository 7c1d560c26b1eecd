/*
 * Exercises the Database tab's editor service against a real TestDatabase. Rows are loaded with
 * local-time text, edited and saved back as UTC. Every refused save, whether caught by validation
 * or by a database clash, must leave the stored rows exactly as they were. Unreadable stored
 * values must fail with the record id and column in the message, and deletion must refuse ids that
 * are unsaved or already gone. Each service comes from Editor, which fixes a UTC+2 zone on the
 * fake clock so that the text in the assertions does not depend on the machine.
 */
using System.Globalization;
using BelnoTia.App.Data;
using BelnoTia.App.Models;
using BelnoTia.App.Presentation;
using BelnoTia.App.Services;
using static BelnoTia.App.Tests.TestDatabase;

namespace BelnoTia.App.Tests;

public sealed class DatabaseEditorServiceTests
{
    /// <summary>
    /// Makes date text parsing and formatting independent of the machine's culture.
    /// </summary>
    public DatabaseEditorServiceTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    private static DatabaseEditorService Editor(TestDatabase db)
    {
        db.Time.SetLocalTimeZone(TimeZoneInfo.CreateCustomTimeZone("Test/Plus2", TimeSpan.FromHours(2), "UTC+2", "UTC+2"));
        return new DatabaseEditorService(db.Repository, db.Time);
    }

    [Fact]
    public async Task Rows_show_local_time_and_saved_rows_are_stored_in_utc()
    {
        using var db = new TestDatabase();
        await db.AddAsync(Record("EDIT", scanned: Start.AddHours(-2)));
        var editor = Editor(db);

        var rows = await editor.LoadAsync();
        // DateScanned lies two hours before Start, so it shows as 12:00 at +02:00. DateImported
        // shows as 14:00, which puts Start at 12:00 UTC.
        Assert.Equal(("EDIT", "2026-12-14 12:00:00 +02:00", "2026-12-14 14:00:00 +02:00"), (rows[0].RewardCode, rows[0].DateScanned, rows[0].DateImported));

        rows[0].Status = RewardStatus.Queued;
        rows[0].DateQueued = "2026-12-14 15:30:00 +02:00";
        var added = editor.CreateNew();
        added.RewardCode = " NEW ";
        added.Url = "https://example.com/new ";
        // The new row's code and URL carry surrounding spaces, and the saved values are checked
        // with them trimmed.
        await editor.SaveAsync([rows[0], added]);

        var edited = await db.GetAsync("EDIT");
        // Typed as 15:30 at +02:00, the value is stored as 13:30 with a zero offset, not with the
        // typed offset.
        Assert.Equal((RewardStatus.Queued, new DateTimeOffset(2026, 12, 14, 13, 30, 0, TimeSpan.Zero), TimeSpan.Zero), (edited.Status, edited.DateQueued, edited.DateQueued!.Value.Offset));
        var stored = await db.GetAsync("NEW");
        // The new row gets Pending status, and both DateImported and LastStatusChanged are set to
        // the clock's current time.
        Assert.Equal(("https://example.com/new", RewardStatus.Pending, Start, Start), (stored.Url, stored.Status, stored.DateImported, stored.LastStatusChanged));
    }

    [Fact]
    public async Task Refused_saves_leave_the_database_unchanged()
    {
        using var db = new TestDatabase();
        await db.AddAsync(Record("KEEP"), Record("OTHER"), Record("HELD"));
        var editor = Editor(db);
        var before = await db.Repository.GetAllAsync();
        // Each fault is in the second row, after a valid edit that must be rolled back too. HELD
        // is stored but not saved with them, so only the database sees it clash.
        Action<DatabaseEditorRow[]>[] faults =
        [
            rows => rows[1].RewardCode = "  ",
            rows => rows[1].Url = "mailto:someone@example.com",
            rows => rows[1].DateRedeemed = "yesterday-ish",
            rows => (rows[0].RewardCode, rows[1].RewardCode) = ("same", " SAME "),
            rows => rows[1].RewardCode = "held"
        ];

        foreach (var fault in faults)
        {
            // A fresh load before each fault means a failed attempt cannot carry edits into the
            // next one.
            var rows = (await editor.LoadAsync()).Take(2).ToArray();
            rows[0].LastError = "an edit that must not be saved";
            fault(rows);
            // The "same" / " SAME " case shows that duplicates are caught after trimming and
            // regardless of case. The "held" case does the same against a stored row.
            await Assert.ThrowsAsync<DatabaseEditorValidationException>(() => editor.SaveAsync(rows));
        }

        // Because RewardCodeRecord is a record, this compares every column of every row, not just
        // references.
        Assert.Equal(before, await db.Repository.GetAllAsync());
    }

    [Fact]
    public async Task Loading_a_stored_value_that_cannot_be_read_names_the_record_and_column()
    {
        using var db = new TestDatabase();
        await db.AddAsync(Record("BROKEN"));
        var id = (await db.GetAsync("BROKEN")).RewardCodeId;
        using (var connection = db.Factory.CreateConnection())
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // With no WHERE clause, this corrupts every row, and BROKEN is the only one.
            command.CommandText = "UPDATE RewardCodes SET DateQueued = 'last Tuesday'";
            command.ExecuteNonQuery();
        }

        var unreadable = await Assert.ThrowsAsync<RewardCodeDataException>(() => Editor(db).LoadAsync());

        Assert.Contains($"Record {id}", unreadable.Message);
        Assert.Contains("DateQueued", unreadable.Message);
    }

    [Fact]
    public async Task Delete_removes_a_stored_record_and_refuses_an_unsaved_or_missing_one()
    {
        using var db = new TestDatabase();
        await db.AddAsync(Record("GONE"), Record("KEEP"));
        var editor = Editor(db);
        var id = (await db.GetAsync("GONE")).RewardCodeId;

        await editor.DeleteAsync(id);

        Assert.Equal(["KEEP"], await db.CodesAsync());
        // Id 0 is what an unsaved row carries.
        await Assert.ThrowsAsync<DatabaseEditorValidationException>(() => editor.DeleteAsync(0));
        // A second delete of the same id is refused because the record no longer exists.
        await Assert.ThrowsAsync<DatabaseEditorValidationException>(() => editor.DeleteAsync(id));
    }
}
