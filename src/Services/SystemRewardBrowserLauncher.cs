/*
 * Opens a reward URL with the system's default handler through shell execute, reporting the
 * outcome as a completed bool task rather than an exception.
 */
using System.Diagnostics;

namespace BelnoTia.App.Services;

public sealed class SystemRewardBrowserLauncher : IRewardBrowserLauncher
{
    public Task<bool> TryOpenAsync(string url, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only absolute http and https URLs are launched; anything else returns false without
        // starting a process.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return Task.FromResult(false);
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            return Task.FromResult(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Task.FromResult(false);
        }
    }
}
