/*
 * Contract for trying to open a URL, reporting success as a boolean.
 */
namespace BelnoTia.App.Services;

public interface IRewardBrowserLauncher
{
    Task<bool> TryOpenAsync(string url, CancellationToken cancellationToken = default);
}
