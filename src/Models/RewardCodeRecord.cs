namespace BelnoTia.App.Models;

/// <summary>
/// One row of the RewardCodes table, under the same column names. Timestamps are UTC.
/// </summary>
public sealed record RewardCodeRecord
{
    /// <summary>
    /// 0 until the record is stored; the database assigns the id.
    /// </summary>
    public long RewardCodeId { get; init; }
    public required string RewardCode { get; init; }
    public required string Url { get; init; }
    public DateTimeOffset? DateScanned { get; init; }
    public DateTimeOffset DateImported { get; init; }
    public DateTimeOffset? DateQueued { get; init; }
    public DateTimeOffset? DateRedeemed { get; init; }
    public DateTimeOffset? FailureDate { get; init; }
    public DateTimeOffset LastStatusChanged { get; init; }
    public DateTimeOffset? DateRemovedFromQueue { get; init; }
    public RewardStatus Status { get; init; }
    public string? LastError { get; init; }
}
