/*
 * Code-behind for a dashboard window with three areas: spreadsheet import, scan and redeem
 * metrics, and an editable grid of reward records. Import, save and delete each follow the same
 * sequence: do the change, run daily queue allocation, refresh metrics and the grid together, then
 * show any allocation error. Each time the window becomes visible it runs completed-queue cleanup
 * first and then the same sequence. Two in-progress flags, checked and set before the first await,
 * stop a refresh from overlapping itself. The grid's filter reads the search box and the status
 * selector whenever the view is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using BelnoTia.App.Importing;
using BelnoTia.App.Models;
using BelnoTia.App.Services;
using BelnoTia.App.Presentation;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace BelnoTia.App;

public partial class DashboardWindow : Window
{
    private readonly SpreadsheetImportService _importService;
    private readonly DashboardMetricsService _metricsService;
    private readonly DailyQueueAutomationService _dailyQueueAutomation;
    private readonly DatabaseEditorService _databaseEditorService;
    private readonly CompletedQueueCleanupService _cleanupService;
    private readonly IApplicationLogger _logger;
    /// <summary>
    /// When a refresh of the same kind is already running, a second request returns at once and is
    /// not queued. For example, a Refresh click during the refresh that runs when the window opens
    /// is dropped.
    /// </summary>
    private bool _metricsRefreshInProgress;
    private bool _databaseRefreshInProgress;

    /// <summary>
    /// Backing collection for the grid. RefreshDatabaseAsync clears and refills it, so any refresh
    /// discards unsaved edits and added rows.
    /// </summary>
    public ObservableCollection<DatabaseEditorRow> DatabaseRows { get; } = [];
    public IReadOnlyList<RewardStatus> RewardStatuses { get; } = Enum.GetValues<RewardStatus>();

    public DashboardWindow(
        SpreadsheetImportService importService,
        DashboardMetricsService metricsService,
        DailyQueueAutomationService dailyQueueAutomation,
        DatabaseEditorService databaseEditorService,
        CompletedQueueCleanupService cleanupService,
        IApplicationLogger logger)
    {
        _importService = importService;
        _metricsService = metricsService;
        _dailyQueueAutomation = dailyQueueAutomation;
        _databaseEditorService = databaseEditorService;
        _cleanupService = cleanupService;
        _logger = logger;
        // The view and the status list are get-only properties assigned here, before DataContext
        // is set to this window. The filter is attached before InitializeComponent, so it can run
        // while the named controls are still null.
        DatabaseView = CollectionViewSource.GetDefaultView(DatabaseRows);
        DatabaseView.Filter = FilterDatabaseRow;
        // The "All statuses" entry comes first, followed by the enum names. FilterDatabaseRow
        // treats that entry, or no selection, as "show every row".
        StatusFilters = ["All statuses", .. Enum.GetNames<RewardStatus>()];
        InitializeComponent();
        DataContext = this;
        // The handler runs on every change of visibility. It returns early on hide, so cleanup and
        // allocation repeat each time the window is shown.
        IsVisibleChanged += DashboardWindow_IsVisibleChanged;
    }

    public ICollectionView DatabaseView { get; }
    public IReadOnlyList<string> StatusFilters { get; }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            DefaultExt = ".xlsx",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*",
            Multiselect = false,
            Title = "Import scanner spreadsheet"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Import is disabled before the first await, so a second click cannot start another import
        // while this one runs.
        SetImportRunning(true);
        ImportSummary.Text = "Importing spreadsheet...";
        ImportDetails.ItemsSource = null;
        try
        {
            var result = await _importService.ImportAsync(dialog.FileName);
            ImportSummary.Text = $"Examined {result.TotalRowsExamined} | Imported {result.SuccessfullyImportedCount} | " +
                $"Duplicates {result.DuplicateCount} | Invalid {result.InvalidCount} | Warnings {result.WarningCount}";
            ImportDetails.ItemsSource = result.RowResults;
            // Allocation failure is turned into a flag so the refresh still runs. The error is
            // shown only after the refresh, because RefreshMetricsAsync collapses MetricsError
            // when it starts and would hide it.
            var allocationSucceeded = await TryAllocateDailyAsync("Daily queue allocation after spreadsheet import");
            await Task.WhenAll(RefreshMetricsAsync(), RefreshDatabaseAsync());
            if (!allocationSucceeded)
            {
                ShowAllocationError();
            }
        }
        catch (SpreadsheetImportException invalidWorkbook)
        {
            _logger.LogException("Spreadsheet import validation", invalidWorkbook);
            ShowImportError(invalidWorkbook.Message);
        }
        catch (Exception exception)
        {
            _logger.LogException("Spreadsheet import", exception);
            ShowImportError("The spreadsheet could not be imported. No existing reward codes were changed.");
        }
        finally
        {
            SetImportRunning(false);
        }
    }

    private async void DashboardWindow_IsVisibleChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }

        // A cleanup failure is logged and swallowed, so allocation and the refresh still run after
        // it.
        try
        {
            await _cleanupService.CleanupExpiredAsync();
        }
        catch (Exception exception)
        {
            _logger.LogException(
                "Completed Queue cleanup when Dashboard opened",
                exception);
        }

        var allocationSucceeded = await TryAllocateDailyAsync("Daily queue allocation when Dashboard opened");
        await Task.WhenAll(RefreshMetricsAsync(), RefreshDatabaseAsync());
        if (!allocationSucceeded)
        {
            // Shown after the refresh for the same reason as in the import path: the metrics
            // refresh clears MetricsError.
            ShowAllocationError();
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshMetricsAsync();
    }

    private async void DatabaseRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDatabaseAsync();
    }

    /// <summary>
    /// Cancelling is a plain reload from the service, which replaces every row and drops
    /// uncommitted grid changes.
    /// </summary>
    private async void CancelChangesButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDatabaseAsync();
    }

    private void AddRecordButton_Click(object sender, RoutedEventArgs e)
    {
        // The new row exists only in the local collection until Save passes the whole collection
        // to the service.
        var row = _databaseEditorService.CreateNew();
        DatabaseRows.Add(row);
        DatabaseView.Refresh();
        DatabaseGrid.SelectedItem = row;
        DatabaseGrid.ScrollIntoView(row);
    }

    private async void SaveChangesButton_Click(object sender, RoutedEventArgs e)
    {
        // The pending cell edit is committed first and then the row edit, so values typed but not
        // yet committed reach the row objects before SaveAsync reads them.
        DatabaseGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        DatabaseGrid.CommitEdit(DataGridEditingUnit.Row, true);
        SetDatabaseRunning(true);
        try
        {
            await _databaseEditorService.SaveAsync(DatabaseRows);
            // The changes are stored by now, so an allocation failure must not report them unsaved.
            var allocationSucceeded = await TryAllocateDailyAsync("Daily queue allocation after saving Database editor changes");
            await Task.WhenAll(RefreshMetricsAsync(), RefreshDatabaseAsync());
            // Set after the refresh because RefreshDatabaseAsync writes its record-count text into
            // the same control.
            DatabaseMessage.Text = "Changes saved. Timestamps are shown in local time and stored as UTC.";
            DatabaseMessage.Visibility = Visibility.Visible;
            if (!allocationSucceeded)
            {
                ShowAllocationError();
            }
        }
        catch (DatabaseEditorValidationException validation)
        {
            ShowDatabaseError(validation.Message);
        }
        catch (Exception exception)
        {
            _logger.LogException("Saving Database editor changes", exception);
            ShowDatabaseError("Database changes could not be saved. Reload and try again.");
        }
        finally
        {
            SetDatabaseRunning(false);
        }
    }

    private async void DeleteRecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseGrid.SelectedItem is not DatabaseEditorRow row)
        {
            ShowDatabaseError("Select one record to delete.");
            return;
        }

        // A row with RewardCodeId 0 is removed from the local collection only, without a
        // confirmation or a service call.
        if (row.RewardCodeId == 0)
        {
            DatabaseRows.Remove(row);
            return;
        }

        // A stored record is deleted only after the user confirms in the dialog; declining leaves
        // everything unchanged.
        if (!ConfirmationDialog.Show(
            this,
            "Delete reward record",
            "Permanently delete this reward record?\n\nThis action cannot be undone.",
            "Delete Record",
            "DangerButtonStyle"))
        {
            return;
        }

        SetDatabaseRunning(true);
        try
        {
            await _databaseEditorService.DeleteAsync(row.RewardCodeId);
            // The record is gone by now, so an allocation failure must not report it undeleted.
            var allocationSucceeded = await TryAllocateDailyAsync("Daily queue allocation after deleting Database editor record");
            await Task.WhenAll(RefreshMetricsAsync(), RefreshDatabaseAsync());
            if (!allocationSucceeded)
            {
                ShowAllocationError();
            }
        }
        catch (Exception exception)
        {
            _logger.LogException("Deleting Database editor record", exception);
            ShowDatabaseError(
                exception is DatabaseEditorValidationException
                    ? exception.Message
                    : "The selected record could not be deleted. Reload and try again.");
        }
        finally
        {
            SetDatabaseRunning(false);
        }
    }

    private void DatabaseFilter_Changed(object sender, EventArgs e)
    {
        DatabaseView.Refresh();
    }

    /// <summary>
    /// Returns false for any item that is not a DatabaseEditorRow. The null-conditional reads are
    /// needed because the filter can run before InitializeComponent has created the controls.
    /// </summary>
    private bool FilterDatabaseRow(object item)
    {
        if (item is not DatabaseEditorRow row)
        {
            return false;
        }

        // The search text is trimmed, and it matches the reward code or the URL without regard to
        // case. For example, " abc " becomes "abc" and matches a code "XABC1".
        var search = DatabaseSearchBox?.Text?.Trim();
        if (!string.IsNullOrEmpty(search) &&
            !row.RewardCode.Contains(search, StringComparison.OrdinalIgnoreCase) &&
            !row.Url.Contains(search, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The status is compared ordinally with the enum name taken from StatusFilters, so a
        // selection matches only rows whose Status.ToString() is exactly that name.
        var selectedStatus = StatusFilter?.SelectedItem as string;
        return string.IsNullOrEmpty(selectedStatus) ||
               selectedStatus == "All statuses" ||
               string.Equals(row.Status.ToString(), selectedStatus, StringComparison.Ordinal);
    }

    /// <summary>
    /// Loads first and clears afterwards, so when LoadAsync throws the grid keeps its previous rows
    /// and only an error is shown.
    /// </summary>
    private async Task RefreshDatabaseAsync()
    {
        if (_databaseRefreshInProgress)
        {
            return;
        }

        _databaseRefreshInProgress = true;
        SetDatabaseRunning(true);
        // Hides any earlier database error before loading. A new error from this refresh can then
        // be shown again in the catch.
        DatabaseError.Visibility = Visibility.Collapsed;
        try
        {
            var rows = await _databaseEditorService.LoadAsync();
            DatabaseRows.Clear();
            foreach (var row in rows)
            {
                DatabaseRows.Add(row);
            }

            DatabaseView.Refresh();
            // The count covers all loaded rows, not just those that pass the filter. The N0 format
            // adds grouping for the current culture, for example 1234 becomes "1,234".
            DatabaseMessage.Text = $"{rows.Count:N0} records. Timestamps are shown in local time and stored as UTC.";
            DatabaseMessage.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            _logger.LogException("Refreshing Database editor", exception);
            ShowDatabaseError("Database records could not be loaded. Try again.");
        }
        finally
        {
            _databaseRefreshInProgress = false;
            SetDatabaseRunning(false);
        }
    }

    private async Task RefreshMetricsAsync()
    {
        if (_metricsRefreshInProgress)
        {
            return;
        }

        _metricsRefreshInProgress = true;
        RefreshButton.IsEnabled = false;
        // Clearing here also hides any allocation error, which is why callers show that error
        // after the refresh completes.
        MetricsError.Visibility = Visibility.Collapsed;
        try
        {
            var metrics = await _metricsService.GetAsync();
            ScannedHourValue.Text = metrics.ScannedLastHour.ToString("N0");
            ScannedDayValue.Text = metrics.ScannedLast24Hours.ToString("N0");
            ScannedMonthValue.Text = metrics.ScannedThisMonth.ToString("N0");
            RedeemedHourValue.Text = metrics.RedeemedLastHour.ToString("N0");
            RedeemedDayValue.Text = metrics.RedeemedLast24Hours.ToString("N0");
            RedeemedMonthValue.Text = metrics.RedeemedThisMonth.ToString("N0");
        }
        catch (Exception exception)
        {
            _logger.LogException("Refreshing Dashboard metrics", exception);
            MetricsError.Text = "Dashboard metrics could not be refreshed. Try again.";
            MetricsError.Visibility = Visibility.Visible;
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            _metricsRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Never throws. It logs the failure under the caller's context text and reports success as a
    /// boolean.
    /// </summary>
    private async Task<bool> TryAllocateDailyAsync(string context)
    {
        try
        {
            await _dailyQueueAutomation.AllocateAsync();
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogException(context, exception);
            return false;
        }
    }

    private void ShowAllocationError()
    {
        MetricsError.Text = "Daily queue allocation could not be checked. Try Refresh.";
        MetricsError.Visibility = Visibility.Visible;
    }

    private void SetImportRunning(bool running)
    {
        ImportButton.IsEnabled = !running;
        ImportProgress.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shared by refresh, save and delete. When a refresh runs inside a save or delete, its finally
    /// enables the buttons again before the outer finally also does so.
    /// </summary>
    private void SetDatabaseRunning(bool running)
    {
        DatabaseProgress.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        SaveChangesButton.IsEnabled = !running;
        AddRecordButton.IsEnabled = !running;
        DeleteRecordButton.IsEnabled = !running;
        DatabaseRefreshButton.IsEnabled = !running;
        CancelChangesButton.IsEnabled = !running;
    }

    /// <summary>
    /// Hides the success or count message so that only the error is visible. RefreshDatabaseAsync
    /// hides the error again when it next starts.
    /// </summary>
    private void ShowDatabaseError(string message)
    {
        DatabaseError.Text = message;
        DatabaseError.Visibility = Visibility.Visible;
        DatabaseMessage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The error replaces the summary line and is also shown in a modal warning box owned by this
    /// window.
    /// </summary>
    private void ShowImportError(string message)
    {
        ImportSummary.Text = message;
        MessageBox.Show(
            this,
            message,
            "Spreadsheet import",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
