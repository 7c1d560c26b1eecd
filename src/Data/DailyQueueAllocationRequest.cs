namespace BelnoTia.App.Data;

/// <summary>Describes one daily queue allocation attempt.</summary>
public sealed record DailyQueueAllocationRequest(
    DateTimeOffset ChangedAtUtc,
    DateTimeOffset DayStartUtc,
    DateTimeOffset DayEndUtc,
    DateTimeOffset MonthStartUtc,
    DateTimeOffset MonthEndUtc,
    int DailyTarget,
    int MonthlyLimit);
