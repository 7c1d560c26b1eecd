namespace BelnoTia.App.Data;

/// <summary>Reports whether startup recreated an incompatible database.</summary>
public sealed record DatabaseInitializationResult(
    bool WasReset,
    string? BackupPath = null,
    string? IncompatibilityReason = null);
