/*
 * Logging contract that takes a context label with either a message or an exception.
 */
namespace BelnoTia.App.Services;

public interface IApplicationLogger
{
    void Log(string context, string message);
    void LogException(string context, Exception exception);
}
