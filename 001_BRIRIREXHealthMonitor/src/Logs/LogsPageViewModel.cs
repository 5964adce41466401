/*
 * View model for the logs page that mirrors a LogsPageModel into display strings and flags. Any
 * model property change resyncs every property, and each added frame refreshes only the log
 * statistics. IsOpen drives the Active/Stopped state, the error flag and the CAN error badge.
 * ShowStatus is its inverse and is notified together with it. A parameterless private constructor
 * fills sample values only in design mode and backs DesignInstance.
 */
using BRIRIREX.BackgroundLogging;
using BRIRIREX.HealthMonitor.Core;
using System;
using System.ComponentModel;
using Avalonia.Controls;

namespace BRIRIREX.HealthMonitor.Logs;

public class LogsPageViewModel : ViewModelBase
{
    private string _loggingState = "Active";
    private string _oldestFrame = "";
    private LogsPageModel _model;
    private string _loggingStateDetails = string.Empty;
    private string _logStatsPrimaryText = string.Empty;
    private string _logStatsSecondaryText = string.Empty;
    private string _lastLogEntryText = string.Empty;
    private bool _loggingStateError = false;
    private bool _isOpen = false;
    private bool _showCanErrorBadge = false;

    /// <summary>
    /// Used for DesignInstance; outside design mode every property keeps its field default and
    /// there is no model.
    /// </summary>
    private LogsPageViewModel()
    {
        _model = null;
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            var now = DateTime.Now;
            LoggingState = "Active";
            OldestFrame = now.AddMinutes(-20).ToString("M/d/y");
            IsOpen = true;
            LoggingStateDetails = "Running";
            LogStatsPrimaryText = $"10 days of logs";
            LogStatsSecondaryText = $"({DateTime.Now.AddDays(-10).ToString("M/d/y")} - {DateTime.Now.ToString("M/d/y")}, 3 MB)";
            LastLogEntryText = "Last log entry " + DateTime.Now.ToString("f");
        }
    }

    public LogsPageViewModel(LogsPageModel logsModel)
    {
        _model = logsModel;
        // Event subscriptions come before the first sync, so no model change between the two is
        // missed.
        _model.PropertyChanged += Model_PropertyChanged;
        _model.FrameAdded += Model_FrameAdded;
        UpdatePropertiesFromModel(_model);
    }

    private void Model_FrameAdded(LogDataFrame obj)
    {
        if (_model != null)
        {
            UpdateLogStats(_model);
        }
    }

    public string LoggingState
    {
        get => _loggingState;
        set => SetProperty(ref _loggingState, value);
    }

    public bool LoggingStateError
    {
        get => _loggingStateError;
        set => SetProperty(ref _loggingStateError, value);
    }

    public string OldestFrame
    {
        get => _oldestFrame;
        set => SetProperty(ref _oldestFrame, value);
    }

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // SetProperty reports whether the value changed, so ShowStatus is notified only when
            // IsOpen actually flips.
            if (SetProperty(ref _isOpen, value))
            {
                OnPropertyChanged(nameof(this.ShowStatus));
            }
        }
    }

    public bool ShowStatus => !_isOpen;

    public string LoggingStateDetails
    {
        get => _loggingStateDetails;
        set => SetProperty(ref _loggingStateDetails, value);
    }

    public bool ShowCanErrorBadge
    {
        get => _showCanErrorBadge;
        set => SetProperty(ref _showCanErrorBadge, value);
    }

    public string LogStatsPrimaryText
    {
        get => _logStatsPrimaryText;
        set => SetProperty(ref _logStatsPrimaryText, value);
    }

    public string LogStatsSecondaryText
    {
        get => _logStatsSecondaryText;
        set => SetProperty(ref _logStatsSecondaryText, value);
    }

    public string LastLogEntryText
    {
        get => _lastLogEntryText;
        set => SetProperty(ref _lastLogEntryText, value);
    }

    private void Model_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_model != null)
        {
            UpdatePropertiesFromModel(_model);
        }
    }

    private void UpdatePropertiesFromModel(LogsPageModel model)
    {
        // IsOpen is set on every sync, but it raises notifications only when the value changes.
        IsOpen = model.IsOpen;
        if (model.IsOpen)
        {
            LoggingState = "Active";
            LoggingStateError = false;
            ShowCanErrorBadge = false;
        }
        else
        {
            LoggingState = "Stopped";
            LoggingStateError = true;
            ShowCanErrorBadge = true;
        }

        LoggingStateDetails = model.Status;
        UpdateLogStats(model);
    }

    private void UpdateLogStats(LogsPageModel model)
    {
        // The statistics need both the oldest record and the newest frame; if either is missing,
        // all three texts show placeholders.
        if (model.OldestRecord == null || model.NewestFrame == null)
        {
            LogStatsPrimaryText = "No logs found";
            LogStatsSecondaryText = "(---)";
            LastLogEntryText = "Last log entry ---";
            return;
        }
        DateTime oldestDate = model.OldestRecord.Value;
        // The span runs from the oldest record to the newest frame, but the date range shown below
        // ends at the current date, not at the newest frame.
        TimeSpan span = model.NewestFrame.TimeStamp - oldestDate;
        // Stored data size
        string storedDataSize = string.Empty;
        // Units step by powers of 1024 with one decimal; for example, 1536 bytes gives "1.5 KB"
        // and 5,000,000 bytes gives 5,000,000 / 1,048,576 ≈ 4.77, shown as "4.8 MB".
        if (model.StoredDataSizeBytes < 1024)
        {
            storedDataSize = model.StoredDataSizeBytes.ToString() + " bytes";
        }
        else if (model.StoredDataSizeBytes < 1024f * 1024f)
        {
            float f = model.StoredDataSizeBytes / 1024f;
            storedDataSize = f.ToString("0.0") + " KB";
        }
        else if (model.StoredDataSizeBytes < 1024f * 1024f * 1024f)
        {
            float f = model.StoredDataSizeBytes / (1024f * 1024f);
            storedDataSize = f.ToString("0.0") + " MB";
        }
        else
        {
            float f = model.StoredDataSizeBytes / (1024f * 1024f * 1024f);
            storedDataSize = f.ToString("0.0") + " GB";
        }
        // log stats
        double daysOfLogs = span.TotalDays;
        // "N0" rounds to whole days, so a span of 2.6 days reads "3 days of logs" and one under
        // half a day reads "0 days of logs".
        LogStatsPrimaryText = daysOfLogs.ToString("N0") + " days of logs";
        LogStatsSecondaryText = $"({oldestDate.ToString("M/d/y")} - {DateTime.Now.ToString("M/d/y")}, {storedDataSize})";
        string timeStamp = "---";
        if (model.NewestFrame != null)
        {
            timeStamp = model.NewestFrame.TimeStamp.ToString("f");
        }

        LastLogEntryText = "Last log entry " + timeStamp;
    }

    /// <summary>
    /// Static instance for the designer, built with the design-mode constructor.
    /// </summary>
    public static LogsPageViewModel DesignInstance { get; } = new LogsPageViewModel();
}
