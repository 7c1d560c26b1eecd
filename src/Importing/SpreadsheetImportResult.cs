namespace BelnoTia.App.Importing;

/// <summary>
/// What happened to one examined sheet row. The Import tab's grid generates a column for each
/// property.
/// </summary>
public sealed record SpreadsheetImportRowResult(
    int RowNumber,
    string RewardCode,
    SpreadsheetImportOutcome Outcome,
    string? Message);

/// <summary>
/// The counts are derived from the row results, so the summary always agrees with the grid.
/// </summary>
public sealed record SpreadsheetImportResult(IReadOnlyList<SpreadsheetImportRowResult> RowResults)
{
    public int TotalRowsExamined => RowResults.Count;

    /// <summary>
    /// Rows stored with a warning are stored too, so they count here as well as in WarningCount.
    /// </summary>
    public int SuccessfullyImportedCount =>
        Count(SpreadsheetImportOutcome.Imported) + WarningCount;

    public int DuplicateCount => Count(SpreadsheetImportOutcome.Duplicate);
    public int InvalidCount => Count(SpreadsheetImportOutcome.Invalid);
    public int WarningCount => Count(SpreadsheetImportOutcome.ImportedWithWarning);

    private int Count(SpreadsheetImportOutcome outcome) =>
        RowResults.Count(row => row.Outcome == outcome);
}
