using System.IO;
using ClosedXML.Excel;
using BelnoTia.App.Data;
using BelnoTia.App.Models;
using BelnoTia.App.Services;

namespace BelnoTia.App.Importing;

/// <summary>
/// Imports a scanner's .xlsx export. The first used row of the first worksheet is the header, and
/// columns are found by their header text, ignoring case: RewardCode and Url are required and
/// DateScanned is optional. Every stored row becomes a Pending record.
/// </summary>
public sealed class SpreadsheetImportService(
    IRewardCodeRepository repository,
    TimeProvider? timeProvider = null)
{
    private const string RewardCodeHeader = "RewardCode";
    private const string UrlHeader = "Url";
    private const string DateScannedHeader = "DateScanned";

    private readonly IRewardCodeRepository _repository = repository;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public async Task<SpreadsheetImportResult> ImportAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var now = _timeProvider.GetUtcNow();
        // ClosedXML loads the whole workbook synchronously, so it is read on the thread pool and
        // the calling UI thread stays responsive.
        var (rows, records) = await Task
            .Run(() => ReadWorkbook(filePath, now), cancellationToken)
            .ConfigureAwait(false);

        // One batch, so a failure stores nothing. A code the batch skipped was stored already.
        var inserted = await _repository
            .InsertBatchAsync(records, cancellationToken)
            .ConfigureAwait(false);
        return new SpreadsheetImportResult(rows
            .Select(row => row.Outcome is SpreadsheetImportOutcome.Imported or SpreadsheetImportOutcome.ImportedWithWarning
                && !inserted.Contains(row.RewardCode.Trim())
                    ? row with { Outcome = SpreadsheetImportOutcome.Duplicate, Message = "The reward code is already stored." }
                    : row)
            .ToArray());
    }

    private (List<SpreadsheetImportRowResult> Rows, List<RewardCodeRecord> Records) ReadWorkbook(
        string filePath,
        DateTimeOffset now)
    {
        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(filePath);
        }
        catch (Exception exception)
        {
            throw new SpreadsheetImportException(
                $"'{Path.GetFileName(filePath)}' could not be read as an Excel workbook. " +
                "Save it as an .xlsx workbook and import it again.",
                exception);
        }

        using (workbook)
        {
            var sheet = workbook.Worksheets.First();
            var header = sheet.FirstRowUsed(XLCellsUsedOptions.Contents);
            int? FindColumn(string name) => header?
                .CellsUsed(XLCellsUsedOptions.Contents)
                .FirstOrDefault(cell => string.Equals(cell.GetString().Trim(), name, StringComparison.OrdinalIgnoreCase))?
                .Address.ColumnNumber;

            var codeColumn = FindColumn(RewardCodeHeader);
            var urlColumn = FindColumn(UrlHeader);
            var dateColumn = FindColumn(DateScannedHeader);
            if (header is null || codeColumn is null || urlColumn is null)
            {
                throw new SpreadsheetImportException(
                    $"The first row of the first worksheet must name the columns {RewardCodeHeader} and " +
                    $"{UrlHeader} ({DateScannedHeader} is optional). Add the missing header and import again.");
            }

            var rows = new List<SpreadsheetImportRowResult>();
            var records = new List<RewardCodeRecord>();
            // Codes accepted so far, trimmed and ignoring case as the database compares them.
            var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in sheet.RowsUsed(XLCellsUsedOptions.Contents)
                .Where(row => row.RowNumber() > header.RowNumber()))
            {
                var code = row.Cell(codeColumn.Value).GetString();
                var trimmedCode = code.Trim();
                SpreadsheetImportOutcome outcome;
                string? message = null;
                if (trimmedCode.Length == 0)
                {
                    (outcome, message) = (SpreadsheetImportOutcome.Invalid, "RewardCode is blank.");
                }
                else if (!DatabaseEditorService.TryParseRewardUrl(row.Cell(urlColumn.Value).GetString(), out var uri))
                {
                    (outcome, message) = (SpreadsheetImportOutcome.Invalid, "Url must be an absolute HTTP or HTTPS URL.");
                }
                else if (!accepted.Add(trimmedCode))
                {
                    (outcome, message) = (SpreadsheetImportOutcome.Duplicate, "The reward code repeats an earlier row.");
                }
                else
                {
                    var dateScanned = dateColumn is null ? null : ReadDateScanned(row.Cell(dateColumn.Value));
                    (outcome, message) = dateScanned is null
                        ? (SpreadsheetImportOutcome.ImportedWithWarning, "DateScanned is blank or not a date; the code was stored without it.")
                        : (SpreadsheetImportOutcome.Imported, null);

                    records.Add(new RewardCodeRecord
                    {
                        RewardCode = trimmedCode,
                        Url = uri.AbsoluteUri,
                        DateScanned = dateScanned,
                        DateImported = now,
                        LastStatusChanged = now,
                        Status = RewardStatus.Pending
                    });
                }

                rows.Add(new SpreadsheetImportRowResult(row.RowNumber(), code, outcome, message));
            }

            return (rows, records);
        }
    }

    /// <summary>
    /// A date cell holds the scanner's local wall time, read in the clock's local zone. Text is
    /// parsed the way the Database editor parses a typed timestamp.
    /// </summary>
    private DateTimeOffset? ReadDateScanned(IXLCell cell)
    {
        var value = cell.Value;
        if (value.IsDateTime)
        {
            var localTime = DateTime.SpecifyKind(value.GetDateTime(), DateTimeKind.Unspecified);
            return new DateTimeOffset(
                TimeZoneInfo.ConvertTimeToUtc(localTime, _timeProvider.LocalTimeZone),
                TimeSpan.Zero);
        }

        return value.IsText && DatabaseEditorService.TryParseLocalTimestamp(value.GetText(), out var parsed)
            ? parsed
            : null;
    }
}
