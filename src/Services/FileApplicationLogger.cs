/*
 * Appends plain-text diagnostic entries to one log file, each stamped with the UTC time and a
 * context label and closed by a dashed separator line. LogException expands an exception and its
 * chain of inner exceptions into text, then passes it to the shared WriteEntry. WriteEntry
 * serializes access to the file and swallows any I/O failure.
 */
using System.IO;
using System.Text;

namespace BelnoTia.App.Services;

public sealed class FileApplicationLogger : IApplicationLogger
{
    private readonly object _sync = new();
    private readonly string _logPath;

    public FileApplicationLogger(string logPath)
    {
        // The path is resolved once here, so a relative path is fixed against the current
        // directory as it is at construction.
        _logPath = Path.GetFullPath(logPath);
    }

    public void Log(string context, string message)
    {
        WriteEntry(context, message);
    }

    public void LogException(string context, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var details = new StringBuilder()
            .AppendLine($"Exception type: {exception.GetType().FullName}")
            .AppendLine($"Exception message: {exception.Message}")
            .AppendLine("Full exception:")
            .AppendLine(exception.ToString());

        // exception.ToString already includes inner exceptions; this loop also lists each inner
        // one, numbered from 1, with its own type, message and stack trace.
        var innerException = exception.InnerException;
        var innerIndex = 1;
        while (innerException is not null)
        {
            details.AppendLine($"Inner exception {innerIndex} type: {innerException.GetType().FullName}");
            details.AppendLine($"Inner exception {innerIndex} message: {innerException.Message}");
            details.AppendLine($"Inner exception {innerIndex} stack trace:");
            details.AppendLine(innerException.StackTrace ?? "<no stack trace>");
            innerException = innerException.InnerException;
            innerIndex++;
        }

        WriteEntry(context, details.ToString().TrimEnd());
    }

    private void WriteEntry(string context, string details)
    {
        try
        {
            var entry =
                $"[{DateTime.UtcNow:O}] Context: {context}\n" +
                $"{details}\n" +
                "--------------------------------------------------------------------------------" +
                Environment.NewLine;

            // The lock orders writes from this instance only, and the directory is recreated on
            // every write in case it was removed.
            lock (_sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                File.AppendAllText(_logPath, entry, Encoding.UTF8);
            }
        }
        catch
        {
            // Local diagnostics must never replace the original Selteza Pouch workflow error.
        }
    }
}
