using BelnoTia.App.Models;

namespace BelnoTia.App.Presentation;

/// <summary>
/// One line of the Queue window: the id tags its link and button, and the status labels the
/// button and picks its action.
/// </summary>
public sealed class QueueRowItem(RewardCodeRecord record)
{
    public long RewardCodeId { get; } = record.RewardCodeId;
    public RewardStatus Status { get; } = record.Status;
}
