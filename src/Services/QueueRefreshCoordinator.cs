/*
 * Lets only one refresh run at a time: a call made while another is running returns false at once
 * and does not run its operation.
 */
namespace BelnoTia.App.Services;

public sealed class QueueRefreshCoordinator
{
    private int _refreshInProgress;

    public async Task<bool> TryRunAsync(Func<Task> refreshOperation)
    {
        ArgumentNullException.ThrowIfNull(refreshOperation);

        if (Interlocked.CompareExchange(ref _refreshInProgress, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            await refreshOperation().ConfigureAwait(true);
            return true;
        }
        finally
        {
            // The flag is reset in finally, so a refresh that throws does not block later ones.
            Interlocked.Exchange(ref _refreshInProgress, 0);
        }
    }
}
