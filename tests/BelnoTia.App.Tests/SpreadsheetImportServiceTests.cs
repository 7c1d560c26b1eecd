/*
 * Imports generated .xlsx workbooks through SpreadsheetImportService and checks both the per-row
 * report and what ends up stored. Headers are matched regardless of case and position, and extra
 * columns are ignored. Each row is imported, flagged as a duplicate or invalid, or imported with a
 * warning, and fully blank rows are skipped without being counted. A file whose headers or format
 * cannot be read fails as a whole and stores nothing. WriteWorkbook builds each input file in the
 * test database's folder.
 */
using BelnoTia.App.Importing;
using BelnoTia.App.Models;
using ClosedXML.Excel;
using static BelnoTia.App.Tests.TestDatabase;

namespace BelnoTia.App.Tests;

public sealed class SpreadsheetImportServiceTests
{
    [Fact]
    public async Task Import_stores_new_codes_as_pending_and_reports_every_row()
    {
        using var db = new TestDatabase();
        db.Time.SetLocalTimeZone(TimeZoneInfo.CreateCustomTimeZone("Test/Plus2", TimeSpan.FromHours(2), "UTC+2", "UTC+2"));
        await db.AddAsync(Record("STORED"));
        // Row 1 is the header, so the data rows are sheet rows 2 to 9. "rewardcode" and "URL"
        // match their columns regardless of case, and Notes is ignored.
        var path = WriteWorkbook(db, ["rewardcode", "Notes", "URL", "DateScanned"],
            ["A1", "x", "https://example.com/a", new DateTime(2026, 12, 13, 9, 30, 0)],
            ["stored", "", "https://example.com/s", new DateTime(2026, 12, 13, 9, 30, 0)],
            [" a1 ", "", "https://example.com/a", ""],
            ["", "", "https://example.com/blank", ""],
            ["B2", "", "ftp://example.com/b", ""],
            ["C3", "", " https://example.com/c ", "2026-12-13 10:00:00 +01:00"],
            ["", "", "", ""],
            ["D4", "", "https://example.com/d", "soon"]);

        var result = await new SpreadsheetImportService(db.Repository, db.Time).ImportAsync(path);

        // Seven rows are examined because the fully blank row 8 is skipped. The import count of 3
        // includes D4, which was imported with a warning.
        Assert.Equal((7, 3, 2, 2, 1), (result.TotalRowsExamined, result.SuccessfullyImportedCount, result.DuplicateCount, result.InvalidCount, result.WarningCount));
        // Row numbers are sheet rows, and the code is reported as typed. " a1 " is a duplicate of
        // A1 from earlier in the same file, and "stored" is a duplicate of STORED in the database.
        // Both are matched after trimming and regardless of case.
        Assert.Equal(
            [
                (2, "A1", SpreadsheetImportOutcome.Imported), (3, "stored", SpreadsheetImportOutcome.Duplicate),
                (4, " a1 ", SpreadsheetImportOutcome.Duplicate), (5, "", SpreadsheetImportOutcome.Invalid),
                (6, "B2", SpreadsheetImportOutcome.Invalid), (7, "C3", SpreadsheetImportOutcome.Imported),
                (9, "D4", SpreadsheetImportOutcome.ImportedWithWarning)
            ],
            result.RowResults.Select(row => (row.RowNumber, row.RewardCode, row.Outcome)));
        Assert.Contains("DateScanned", result.RowResults[^1].Message);

        var stored = (await db.Repository.GetAllAsync()).ToDictionary(record => record.RewardCode);
        Assert.Equal(["STORED", "A1", "C3", "D4"], stored.Keys);
        Assert.All(stored.Values, record => Assert.Equal((RewardStatus.Pending, Start, Start), (record.Status, record.DateImported, record.LastStatusChanged)));
        // A cell holding a DateTime with no offset is read as local time: 09:30 at UTC+2 is 07:30
        // UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 7, 30, 0, TimeSpan.Zero), stored["A1"].DateScanned);
        // Text with its own offset keeps that offset: 10:00 at +01:00 is 09:00 UTC. The URL is
        // stored trimmed.
        Assert.Equal((new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero), "https://example.com/c"), (stored["C3"].DateScanned, stored["C3"].Url));
        // An unreadable DateScanned only warns, and the code is stored with no scan date.
        Assert.Null(stored["D4"].DateScanned);
    }

    [Fact]
    public async Task A_file_without_the_required_headers_or_that_is_not_a_workbook_changes_nothing()
    {
        using var db = new TestDatabase();
        await db.AddAsync(Record("STORED"));
        var service = new SpreadsheetImportService(db.Repository, db.Time);
        var noUrlHeader = WriteWorkbook(db, ["RewardCode", "Link"], ["NEW", "https://example.com/new"]);
        var notAWorkbook = Path.Combine(db.Folder, "notes.xlsx");
        // Comma-separated text under an .xlsx name, so the content rather than the extension makes
        // it unreadable.
        File.WriteAllText(notAWorkbook, "RewardCode,Url\nNEW,https://example.com/new");

        var missingHeader = await Assert.ThrowsAsync<SpreadsheetImportException>(() => service.ImportAsync(noUrlHeader));
        var unreadable = await Assert.ThrowsAsync<SpreadsheetImportException>(() => service.ImportAsync(notAWorkbook));

        Assert.Contains("Url", missingHeader.Message);
        Assert.Contains("notes.xlsx", unreadable.Message);
        Assert.Equal(["STORED"], await db.CodesAsync());
    }

    private static string WriteWorkbook(TestDatabase db, params XLCellValue[][] rows)
    {
        // A new Guid per call keeps several workbooks in one test from overwriting each other.
        var path = Path.Combine(db.Folder, $"{Guid.NewGuid():N}.xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Scans");
        for (var row = 0; row < rows.Length; row++)
        {
            for (var column = 0; column < rows[row].Length; column++)
            {
                // XLCellValue converts both strings and DateTime values, so date cells are stored
                // as real dates, not text. Cells are 1-based, hence the +1.
                sheet.Cell(row + 1, column + 1).Value = rows[row][column];
            }
        }

        workbook.SaveAs(path);
        return path;
    }
}
