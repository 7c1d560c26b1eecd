/*
 * A logger that discards every call, offered as one shared instance for services that are given no
 * logger.
 */
namespace BelnoTia.App.Services;

public sealed class NullApplicationLogger : IApplicationLogger
{
    private NullApplicationLogger()
    {
    }

    public static NullApplicationLogger Instance { get; } = new();

    public void Log(string context, string message)
    {
    }

    public void LogException(string context, Exception exception)
    {
    }
}
