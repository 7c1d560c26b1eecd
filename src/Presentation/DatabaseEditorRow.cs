using BelnoTia.App.Models;

namespace BelnoTia.App.Presentation;

/// <summary>
/// The Database tab's editable row. Timestamps are local-time text so the user can type them;
/// DatabaseEditorService converts them to and from the stored UTC values.
/// </summary>
public sealed class DatabaseEditorRow
{
    /// <summary>
    /// 0 for a row that has not been saved yet.
    /// </summary>
    public long RewardCodeId { get; set; }
    /// <summary>
    /// Never null, because the grid's filter calls Contains on RewardCode and Url.
    /// </summary>
    public string RewardCode { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? DateScanned { get; set; }
    public string? DateImported { get; set; }
    public string? DateQueued { get; set; }
    public string? DateRedeemed { get; set; }
    public string? FailureDate { get; set; }
    public string? LastStatusChanged { get; set; }
    public string? DateRemovedFromQueue { get; set; }
    public RewardStatus Status { get; set; }
    public string? LastError { get; set; }
}
