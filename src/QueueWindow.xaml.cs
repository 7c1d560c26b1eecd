/*
 * Shows the reward queue in a window that binds to its own QueueRows collection and reloads that
 * collection from the queue service. Activation, the Refresh button, successful state-changing row
 * actions and automation all reload the rows through one shared refresh coordinator. Window-driven
 * refreshes first run a cleanup or purge and then the daily allocation; the automation refresh
 * only reloads the rows. Every failure is logged and reported in the single QueueError text
 * element, so the latest message replaces any earlier one.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Documents;
using BelnoTia.App.Models;
using BelnoTia.App.Presentation;
using BelnoTia.App.Services;

namespace BelnoTia.App;

public partial class QueueWindow : Window
{
    private readonly QueueManagementService _queueService;
    private readonly IApplicationLogger _logger;
    /// <summary>
    /// Every refresh path passes its work through this one coordinator instance, so they all share
    /// its state.
    /// </summary>
    private readonly QueueRefreshCoordinator _refreshCoordinator = new();

    /// <summary>
    /// The property has no setter, so RefreshQueueCoreAsync clears and refills this same collection
    /// rather than replacing it.
    /// </summary>
    public ObservableCollection<QueueRowItem> QueueRows { get; } = [];

    public QueueWindow(QueueManagementService queueService, IApplicationLogger logger)
    {
        _queueService = queueService;
        _logger = logger;

        InitializeComponent();
        // DataContext is set after InitializeComponent, and XAML bindings to QueueRows resolve
        // against the window itself.
        DataContext = this;

        // Activated fires each time the window becomes active, so every return to it runs
        // expired-row cleanup, allocation and a reload.
        Activated += QueueWindow_Activated;
    }

    private async void QueueWindow_Activated(object? sender, EventArgs e) =>
        await RefreshQueueAsync(removeAllCompleted: false).ConfigureAwait(true);

    /// <summary>
    /// The manual Refresh purges all completed rows instead of only those past their visibility
    /// period.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshQueueAsync(removeAllCompleted: true).ConfigureAwait(true);

    private async void RewardLink_Click(object sender, RoutedEventArgs e)
    {
        // Only a Hyperlink whose Tag holds a long is handled; any other sender or Tag type does
        // nothing.
        if (sender is Hyperlink { Tag: long rewardCodeId })
        {
            await OpenRewardAsync(rewardCodeId).ConfigureAwait(true);
        }
    }

    private async void QueueActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: long rewardCodeId }) return;
        // If a refresh has already removed the row for this id, the click does nothing.
        var row = QueueRows.FirstOrDefault(item => item.RewardCodeId == rewardCodeId);
        if (row is null) return;

        QueueActionResult? result;
        try
        {
            // The action depends on the row's current status: Queued opens the reward without
            // asking, while Redeemed and Failed swap status only after confirmation. A declined
            // confirmation or any other status falls through to null, so no result handling runs.
            result = row.Status switch
            {
                RewardStatus.Queued => await _queueService.OpenRewardAsync(rewardCodeId).ConfigureAwait(true),
                RewardStatus.Redeemed when Confirm("Mark reward as failed",
                    "Are you sure you want to mark this reward as failed?",
                    "Mark Failed", "DangerButtonStyle") =>
                    await _queueService.MarkRedeemedAsFailedAsync(rewardCodeId).ConfigureAwait(true),
                RewardStatus.Failed when Confirm("Mark reward as redeemed",
                    "Are you sure you want to mark this reward as redeemed?",
                    "Mark Redeemed", "SuccessButtonStyle") =>
                    await _queueService.MarkFailedAsRedeemedAsync(rewardCodeId).ConfigureAwait(true),
                _ => null
            };
        }
        catch (Exception ex)
        {
            _logger.LogException("Queue status button action", ex);
            ShowError("The reward status could not be updated. Try again.");
            return;
        }

        if (result is not null) await HandleActionResultAsync(result).ConfigureAwait(true);
    }

    private async Task OpenRewardAsync(long rewardCodeId)
    {
        try
        {
            var result = await _queueService.OpenRewardAsync(rewardCodeId).ConfigureAwait(true);
            await HandleActionResultAsync(result).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogException("Opening reward URL from Queue", ex);
            ShowError("The reward URL could not be opened. Try again.");
        }
    }

    private async Task HandleActionResultAsync(QueueActionResult result)
    {
        // On failure the rows stay as they are, and the service's message is shown, or a default
        // one when it gives none.
        if (!result.Succeeded)
        {
            ShowError(result.ErrorMessage ?? "The queue action could not be completed.");
            return;
        }

        QueueError.Visibility = Visibility.Collapsed;
        // Rows reload only when the action reports a state change, so an action that changed
        // nothing does not query again.
        if (result.StateChanged) await RefreshQueueAsync(removeAllCompleted: false).ConfigureAwait(true);
    }

    private async Task RefreshQueueAsync(bool removeAllCompleted) =>
        await _refreshCoordinator.TryRunAsync(async () =>
        {
            // Cleanup or allocation failures are only recorded here, so the rows still reload. The
            // error is shown after RefreshQueueCoreAsync, because that method hides QueueError
            // when it starts and would wipe an earlier message.
            var allocationSucceeded = true;
            try
            {
                if (removeAllCompleted)
                {
                    await _queueService.PurgeCompletedAsync()
                        .ConfigureAwait(true);
                }
                else
                {
                    await _queueService.CleanupExpiredAsync()
                        .ConfigureAwait(true);
                }

                // Allocation shares the try block with cleanup, so a failed cleanup or purge also
                // skips allocation.
                await _queueService.AllocateDailyAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                allocationSucceeded = false;
                _logger.LogException("Daily queue allocation when Queue opened", ex);
            }

            await RefreshQueueCoreAsync().ConfigureAwait(true);
            if (!allocationSucceeded)
            {
                ShowError("Daily queue allocation could not be checked. Try Refresh.");
            }
        }).ConfigureAwait(true);

    /// <summary>
    /// Reloads the rows only, with no cleanup or allocation.
    /// </summary>
    public async Task RefreshFromAutomationAsync() =>
        await _refreshCoordinator.TryRunAsync(RefreshQueueCoreAsync).ConfigureAwait(true);

    private async Task RefreshQueueCoreAsync()
    {
        // The button stays disabled during the load and is re-enabled in finally, even when the
        // load fails.
        RefreshButton.IsEnabled = false;
        QueueError.Visibility = Visibility.Collapsed;

        try
        {
            var records = await _queueService.GetVisibleAsync().ConfigureAwait(true);
            // The collection is cleared only after the records have arrived, so a failed fetch
            // leaves the previous rows on screen.
            QueueRows.Clear();
            foreach (var record in records) QueueRows.Add(new QueueRowItem(record));
            // The empty message is updated only after a successful load.
            EmptyQueueMessage.Visibility = QueueRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            _logger.LogException("Refreshing Queue records", ex);
            ShowError("The queue could not be refreshed. Try again.");
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the dialog owned by this window and returns the user's answer; false leads the action
    /// switch to null.
    /// </summary>
    private bool Confirm(
        string title,
        string message,
        string confirmText,
        string confirmStyleKey) =>
        ConfirmationDialog.Show(
            this,
            title,
            message,
            confirmText,
            confirmStyleKey);

    private void ShowError(string message)
    {
        QueueError.Text = message;
        QueueError.Visibility = Visibility.Visible;
    }
}
