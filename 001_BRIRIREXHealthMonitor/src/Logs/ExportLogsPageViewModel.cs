/*
 * Mirrors the model's available log date range into bindable properties and keeps a selected
 * range. It recomputes frame statistics and an estimated legacy file size whenever that selection
 * changes. The public constructor subscribes to the model's PropertyChanged, so any model change
 * reruns UpdateFromModelData. That method disables the calendar and export when no logs exist, and
 * seeds a fresh initial selection when logs appear again. UpdateSelectedDateRange cancels the
 * previous statistics request before starting a new one. SaveSelectedAsLegacyDatFileAsync shows a
 * status message and fades it out three seconds after the save finishes.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using BRIRIREX.HealthMonitor.Core;

namespace BRIRIREX.HealthMonitor.Logs;

public class ExportLogsPageViewModel : ViewModelBase
{
    private string _actionText = string.Empty;
    public string ActionText
    {
        get { return _actionText; }
        set { SetProperty(ref _actionText, value); }
    }

    private bool _exportEnabled = true;
    public bool ExportEnabled
    {
        get { return _exportEnabled; }
        set { SetProperty(ref _exportEnabled, value); }
    }

    private bool _calendarEnabled = true;
    public bool CalendarEnabled
    {
        get { return _calendarEnabled; }
        set { SetProperty(ref _calendarEnabled, value); }
    }

    private ExportLogsPageModel? _model;
    private ILogger<ExportLogsPageViewModel>? _logger;

    /// <summary>
    /// Backs DesignInstance and leaves _model and _logger null, so every model-dependent path is
    /// skipped. Sample values are filled in only when Design.IsDesignMode is true; at runtime every
    /// property keeps its field default.
    /// </summary>
    private ExportLogsPageViewModel()
    {
        _model = null;
        _logger = null;

        if (Design.IsDesignMode)
        {
            ActionText = "Select date range";
            SelectedFramesSummary = $"4,260 frames, {276900:N0} data points";
            EstimatedLegacyFileSize = GenerateEstimatedLegacyFileSizeText(1938300);
            StartDate = System.DateTime.Now.AddDays(-5);
            EndDate = System.DateTime.Now;
            ExportStatusOpacity = 1;
            ExportStatus = System.DateTime.Now.ToString("t") + " file export complete";
        }
    }

    //Sets an initial selected date range to the last 10 days, or the total available logs (if less than 10 days)
    private void CreateInitialSelectedDateRange(ExportLogsPageModel model)
    {
        // With either bound missing there is nothing to select, so InitialSelectedDateRange keeps
        // its previous value.
        if (model.LogStartDate is not null && model.LogEndDate is not null)
        {
            // Subtracting two nullable DateTimes gives a nullable TimeSpan. Both were checked
            // above, so it is not null here.
            var logDataRange = model.LogEndDate - model.LogStartDate;
            if (logDataRange is not null)
            {
                var selectedRange = new Tuple<System.DateTime?, System.DateTime?>(model.LogStartDate, model.LogEndDate);
                // A 14-day log span selects its last 10 days, ending at LogEndDate. A 6-day span
                // keeps the whole range from LogStartDate to LogEndDate.
                if (logDataRange.Value.TotalDays >= 10)
                {
                    selectedRange = new Tuple<System.DateTime?, System.DateTime?>(model.LogEndDate.Value.AddDays(-10), model.LogEndDate.Value);
                }

                InitialSelectedDateRange = selectedRange;
            }
        }
    }
    /// <summary>
    /// Subscribes before seeding, so later model changes are picked up. At this point
    /// CalendarEnabled still holds its default of true, so UpdateFromModelData does not seed the
    /// range a second time. _logger is assigned last, which leaves it null during these setup
    /// calls.
    /// </summary>
    public ExportLogsPageViewModel(ExportLogsPageModel model, ILogger<ExportLogsPageViewModel> logger)
    {
        _model = model;
        _model.PropertyChanged += Model_PropertyChanged;
        CreateInitialSelectedDateRange(_model);
        UpdateFromModelData(_model);
        _logger = logger;
    }

    /// <summary>
    /// Reacts to every property change, whichever property it is. The whole state is rebuilt from
    /// the model each time.
    /// </summary>
    private void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_model is not null)
        {
            UpdateFromModelData(_model);
        }
    }

    private void UpdateFromModelData(ExportLogsPageModel model)
    {
        // With no logs, clears both the bounds and the selection and disables the calendar and
        // export together.
        if (model.LogStartDate is null || model.LogEndDate is null)
        {
            StartDate = null;
            EndDate = null;
            ActionText = "No logs available";
            CalendarEnabled = false;
            ExportEnabled = false;
            SelectedStartDate = null;
            SelectedEndDate = null;
            return;
        }

        StartDate = model.LogStartDate;
        EndDate = model.LogEndDate;
        ActionText = "Select date range";
        // Captured before the re-enable below. Only a switch from disabled (no logs) to enabled
        // reseeds the selection, so later model updates don't overwrite a range the user has
        // chosen.
        var wasDisabled = !CalendarEnabled;
        CalendarEnabled = true;
        ExportEnabled = true;


        if (wasDisabled)
        {
            CreateInitialSelectedDateRange(model);
        }
    }

    private string _selectedFramesSummary = string.Empty;

    /// <summary>
    /// Called with the picker's chosen range, either end of which may be null. It returns at once,
    /// before the statistics arrive.
    /// </summary>
    public void UpdateSelectedDateRange(System.DateTime? selectedStartDate, System.DateTime? selectedEndDate)
    {
        _logger?.LogDebug("{func} entered", nameof(UpdateSelectedDateRange));
        SelectedStartDate = selectedStartDate;
        SelectedEndDate = selectedEndDate;
        _logger?.LogDebug("Cancelling existing update frames stats cancellation token");
        // Signals the older request to stop so its result is not shown over the newer selection's.
        _updateFramesStatsCts?.Cancel();
        _logger?.LogDebug("Creating new cancellation token");
        _updateFramesStatsCts = new System.Threading.CancellationTokenSource();
        if (_model is not null)
        {
            _logger?.LogDebug("Firing and forgetting UpdateFramesStatsAsync");
            // The task is not awaited. The method caught its own cancellation, and the texts are
            // updated when it finishes.
            UpdateFramesStatsAsync(_model, _updateFramesStatsCts.Token);
        }

    }
    System.Threading.CancellationTokenSource? _updateFramesStatsCts;




    private async System.Threading.Tasks.Task UpdateFramesStatsAsync(ExportLogsPageModel model,
                                                                     System.Threading.CancellationToken cancellationToken)
    {
        _logger?.LogDebug("Setting text to Calculating...");
        SelectedFramesSummary = "Calculating...";
        EstimatedLegacyFileSize = "Calculating...";
        // Reads the fields, not the method's arguments. A missing start means from
        // DateTime.MinValue and a missing end means up to now. The start is cut to midnight, and
        // the end becomes the last tick of its day, so choosing a day D includes all of D up to D
        // 23:59:59.9999999.
        var startDate = _selectedStartDate is null ? System.DateTime.MinValue : _selectedStartDate.Value.Date;
        var endDate = _selectedEndDate is null ? System.DateTime.Now : _selectedEndDate.Value.Date.AddDays(1).AddTicks(-1);

        try
        {
            _logger?.LogDebug("Awaiting GetFramesStatsAsync");
            var stats = await model.GetFramesStatsAsync(startDate, endDate, cancellationToken);
            _logger?.LogDebug("Got frame stats - updating UI");

            // N0 adds group separators and no decimals, so 276900 becomes "276,900" under a
            // culture that groups with commas.
            SelectedFramesSummary = $"{stats.TotalFrames:N0} frames, {stats.TotalDataPoints:N0} data points";
            EstimatedLegacyFileSize = GenerateEstimatedLegacyFileSizeText(stats.EstimatedLegacyLogBytes);
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation is only logged. The texts stay "Calculating..." until the newer request
            // writes its results.
            _logger?.LogInformation($"GetFramesStatsAsync was cancelled");
        }
        
    }
    private string _estimatedLegacyFileSize = string.Empty;

    /// <summary>
    /// Uses integer division, so values are truncated. 1938300 bytes falls in the MB band and gives
    /// 1938300 / 1048576 = 1, which produces "~ 1 MB", and 1500 bytes gives "~ 1 KB". Negative
    /// input takes the bytes branch.
    /// </summary>
    private string GenerateEstimatedLegacyFileSizeText(int estimatedLegacyFileSize)
    {
        if (estimatedLegacyFileSize < 1024)
        {
            return "~ " + estimatedLegacyFileSize + " bytes";
        }
        else if (estimatedLegacyFileSize < 1048576)
        {
            return "~ " + (estimatedLegacyFileSize / 1024) + " KB";
        }
        else if (estimatedLegacyFileSize < 1073741824)
        {
            return "~ " + (estimatedLegacyFileSize / 1048576) + " MB";
        }
        else
        {
            return "~ " + (estimatedLegacyFileSize / 1073741824) + " GB";
        }
    }

    /// <summary>
    /// Uses the selected dates as stored, without the whole-day widening that
    /// UpdateFramesStatsAsync applies. Null ends fall back to DateTime.MinValue and now.
    /// </summary>
    public async Task SaveSelectedAsLegacyDatFileAsync(string filePath)
    {
        var startDate = _selectedStartDate is null ? System.DateTime.MinValue : _selectedStartDate.Value;
        var endDate = _selectedEndDate is null ? System.DateTime.Now : _selectedEndDate.Value;
        ExportStatusOpacity = 1;
        ExportStatus = $"Saving data...";

        if (_model is not null)
        {
            await _model.SaveLegacyDatFile(startDate, endDate, filePath);
        }
        ExportStatus = $"Export complete";

        // Runs once on the UI dispatcher after 3 seconds. It sets the status to hidden, and the
        // status text itself is left in place.
        DispatcherTimer.RunOnce(() =>
        {
            ExportStatusOpacity = 0;
        }, System.TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Item1 is the start and Item2 the end. The value stays null until a model with both log
    /// bounds has been seen.
    /// </summary>
    public Tuple<System.DateTime?, System.DateTime?>? InitialSelectedDateRange
    {
        get
        {
            return _initialSelectedDateRange;
        }
        set
        {
            SetProperty(ref _initialSelectedDateRange, value);
        }
    }
    private Tuple<System.DateTime?, System.DateTime?>? _initialSelectedDateRange;

    /// <summary>
    /// Built through the private constructor, so it carries sample values only in design mode.
    /// </summary>
    public static ExportLogsPageViewModel DesignInstance { get; } = new ExportLogsPageViewModel();

    public System.DateTime? StartDate
    {
        get
        {
            return _startTime;
        }
        set
        {
            SetProperty(ref _startTime, value);
        }
    }
    private System.DateTime? _startTime = null;
    public System.DateTime? EndDate
    {
        get
        {
            return _endTime;
        }
        set
        {
            SetProperty(ref _endTime, value);
        }
    }
    private System.DateTime? _endTime = null;

    /// <summary>
    /// Formats with the current culture's short date pattern "d". It is empty when nothing is
    /// selected.
    /// </summary>
    public string SelectedStartDateString
    {
        get
        {
            if (_selectedStartDate == null)
            {
                return "";
            }
            return  _selectedStartDate.Value.ToString("d");
        }
    }
    public System.DateTime? SelectedStartDate
    {
        get
        {
            return _selectedStartDate;
        }
        private set
        {
            // The string property derives from this field, so its change notice is raised only
            // when SetProperty reports that the value changed.
            if (SetProperty(ref _selectedStartDate, value))
            {
                OnPropertyChanged(nameof(SelectedStartDateString));
            }

        }
    }
    private System.DateTime? _selectedStartDate = null;
    public string SelectedEndDateString
    {
        get
        {
            if (_selectedEndDate == null)
            {
                return "";
            }
            return _selectedEndDate.Value.ToString("d");
        }
    }
    public System.DateTime? SelectedEndDate
    {
        get
        {
            return _selectedEndDate;
        }
        private set
        {
            if (SetProperty(ref _selectedEndDate, value))
            {
                OnPropertyChanged(nameof(SelectedEndDateString));
            }
        }
    }
    private System.DateTime? _selectedEndDate = null;

    public string SelectedFramesSummary
    {
        get
        {
            return _selectedFramesSummary;
        }
        set
        {
            SetProperty(ref _selectedFramesSummary, value);
        }
    }
    public string EstimatedLegacyFileSize
    {
        get
        {
            return _estimatedLegacyFileSize;
        }
        set
        {
            SetProperty(ref _estimatedLegacyFileSize, value);
        }
    }


    /// <summary>
    /// Used as a visibility flag: 1 shows the export status and 0 hides it.
    /// </summary>
    private int _exportStatusOpacity = 0;
    public int ExportStatusOpacity
    {
        get
        {
            return _exportStatusOpacity;
        }
        set
        {
            SetProperty(ref _exportStatusOpacity, value);
        }
    }

    private string _exportStatus = string.Empty;
    public string ExportStatus
    {
        get
        {
            return _exportStatus;
        }
        set
        {
            SetProperty(ref _exportStatus, value);
        }
    }


}
