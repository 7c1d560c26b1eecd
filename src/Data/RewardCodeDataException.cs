namespace BelnoTia.App.Data;

/// <summary>Signals a persistence or data interpretation failure.</summary>
public sealed class RewardCodeDataException : Exception
{
    public RewardCodeDataException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure available as InnerException.
    /// </summary>
    public RewardCodeDataException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
