/*
 * Polls the local date once a minute on the dispatcher, and when the date differs from the last
 * one observed, runs the daily allocation and hands the result to a callback. The observed date is
 * taken at construction, so the first allocation happens only after the date changes. Exceptions
 * are logged by the tick handler and do not stop the timer.
 */
using System.Windows.Threading;

namespace BelnoTia.App.Services;

/// <summary>
/// Periodically checks for a change of the local date and allocates the daily queue when it changes.
/// </summary>
public sealed class DailyQueueRolloverScheduler : IDisposable
{
    private readonly DailyQueueAutomationService _automationService;
    private readonly LocalCalendarService _calendar;
    private readonly IApplicationLogger _logger;
    private readonly Func<DailyQueueAllocationResult, Task> _allocationCompleted;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Updated only after allocation succeeds; a failed allocation is retried on the next tick
    /// because the dates still differ.
    /// </summary>
    private DateOnly _observedLocalDate;

    public DailyQueueRolloverScheduler(
        DailyQueueAutomationService automationService,
        LocalCalendarService calendar,
        IApplicationLogger logger,
        Func<DailyQueueAllocationResult, Task> allocationCompleted)
    {
        _automationService = automationService;
        _calendar = calendar;
        _logger = logger;
        _allocationCompleted = allocationCompleted;
        _observedLocalDate = calendar.CurrentLocalDate;
        // A DispatcherTimer raises Tick on its dispatcher's thread, and the ConfigureAwait(true)
        // calls keep the continuations and the callback there.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _timer.Tick += Timer_Tick;
    }

    public void Start() => _timer.Start();

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= Timer_Tick;
    }

    internal async Task CheckForRolloverAsync()
    {
        var currentDate = _calendar.CurrentLocalDate;
        // Most ticks end here; only the first tick after the date changes continues.
        if (currentDate == _observedLocalDate)
            return;

        var result = await _automationService.AllocateAsync().ConfigureAwait(true);
        _observedLocalDate = currentDate;
        // The date is stored before the callback runs, so if the callback throws, the allocation
        // is not repeated on later ticks.
        await _allocationCompleted(result).ConfigureAwait(true);
    }

    /// <summary>
    /// Any exception is caught and logged here, so it does not escape this async void handler onto
    /// the dispatcher.
    /// </summary>
    private async void Timer_Tick(object? sender, EventArgs e)
    {
        try
        {
            await CheckForRolloverAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _logger.LogException("Daily queue local-date rollover", exception);
        }
    }
}
