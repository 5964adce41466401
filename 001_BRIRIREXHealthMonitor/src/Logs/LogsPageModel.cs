/*
 * Model for a logs page that tracks the CAN connection state and the frames logged while it runs.
 * Handlers for the CAN status event and the frame-logged event post their work to the Avalonia UI
 * thread, so the properties and LoggedFrames are changed there. The constructor copies the log
 * definitions, subscribes to both events, starts three unawaited reads of the stored data, and
 * reads the current CAN state. Each live frame is appended, announced, may lower OldestRecord,
 * becomes NewestFrame and triggers a size re-read. Results of the stored-data reads are also
 * posted to the UI thread, and their failures are logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using BRIRIREX.BackgroundLogging;
using BRIRIREX.HealthMonitor.Core;

namespace BRIRIREX.HealthMonitor.Logs;

public class LogsPageModel : ModelBase
{
    private ICanService _canService;
    private BRIRIREX.BackgroundLogging.IBackgroundLogger _backgroundLogger;
    private IBackgroundLoggingService _backgroundLoggingService;
    private readonly ILogger<LogsPageModel> _logger;

    /// <summary>
    /// A copy taken once in the constructor; later changes to the service's definitions are not
    /// reflected here.
    /// </summary>
    private List<LogDataDefinition> _logDataDefinitions = new List<LogDataDefinition>();
    public IReadOnlyList<LogDataDefinition> LogDataDefinitions { get { return _logDataDefinitions; } }

    private bool _isOpen;
    /// <summary>
    /// Computed from IsOpen on each read.
    /// </summary>
    public bool HasCriticalError => !IsOpen;
    public bool HasCaution => false; 


    public bool IsOpen
    {
        get
        {
            return _isOpen;
        }
        set
        {
            // Equal values return early, so no change notice is raised when the state hasn't
            // changed.
            if (_isOpen == value)
            {
                return;
            }
            _isOpen = value;
            this.NotifyPropertyChanged(nameof(IsOpen));
        }
    }

    private string _status = string.Empty;
    public string Status
    {
        get
        {
            return _status;
        }
        set
        {
            if (_status == value)
            {
                return;
            }
            _status = value;
            this.NotifyPropertyChanged(nameof(Status));
        }
    }


    public List<LogDataFrame> LoggedFrames { get; } = new List<LogDataFrame>();
    public event Action<LogDataFrame>? FrameAdded;

    private DateTime? _oldestRecord;
    public DateTime? OldestRecord
    {
        get
        {
            return _oldestRecord;

        }
        set
        {
            if (_oldestRecord == value)
            {
                return;
            }
            _oldestRecord = value;
            NotifyPropertyChanged(nameof(OldestRecord));
        }
    }
    private LogDataFrame? _newestFrame = null;
    public LogDataFrame? NewestFrame
    {
        get
        {
            return _newestFrame;
        }
        set
        {
            // Only a null-to-null assignment is suppressed. Assigning the same frame again still
            // raises a notice.
            if (_newestFrame == null && value == null)
            {
                return;
            }
            _newestFrame = value;
            NotifyPropertyChanged(nameof(NewestFrame));
        }
    }

    private long _storedDataSizeBytes = 0;
    public long StoredDataSizeBytes
    {
        get
        {
            return _storedDataSizeBytes;
        }
        // Set only from RefreshStoredDataSizeBytesAsync, always with a size read from the
        // background logger.
        private set
        {
            if (value == _storedDataSizeBytes)
            {
                return;
            }
            _storedDataSizeBytes = value;
            this.NotifyPropertyChanged(nameof(StoredDataSizeBytes));
        }
    }

    public LogsPageModel(ICanService canService, IBackgroundLogger backgroundLogger, IBackgroundLoggingService backgroundLoggingService, ILogger<LogsPageModel> logger)
    {
        _canService = canService;
        // Read here to set an initial value. UpdateDataFromCanService at the end of the
        // constructor reads it again, along with Status.
        IsOpen = _canService.IsOpen;
        _backgroundLogger = backgroundLogger;
        _backgroundLoggingService = backgroundLoggingService;
        _logDataDefinitions = new List<LogDataDefinition>(_backgroundLoggingService.LogDataDefinitions);
        _canService.StatusChangedUnsafe += CanService_StatusChangedUnsafe;
        _backgroundLoggingService.FrameLoggedUnsafe += BackgroundLoggingService_FrameLoggedUnsafe;
        _logger = logger;

        // These reads are not awaited. Each runs until its first await and then finishes later,
        // posting its result to the UI thread. _logger is already assigned, so their catch blocks
        // can log.
        RefreshOldestRecordAsync();
        RefreshStoredDataSizeBytesAsync();
        RefreshNewestRecordAsync();
        UpdateDataFromCanService();
    }

    private void BackgroundLoggingService_FrameLoggedUnsafe(object? sender, LogDataFrame e)
    {
        // The event may arrive off the UI thread, so the frame is handed to the dispatcher. This
        // keeps LoggedFrames and the bound properties changing on a single thread.
        Dispatcher.UIThread.Post(() =>
        {
            AddLoggedFrame(e);
        });
    }
    private void AddLoggedFrame(LogDataFrame frame)
    {
        LoggedFrames.Add(frame);
        FrameAdded?.Invoke(frame);
        // The stored size is re-read from the background logger after each frame, not added to
        // locally.
        RefreshStoredDataSizeBytesAsync();
        // A live frame lowers OldestRecord only when nothing is known yet or its timestamp is
        // earlier.
        if (OldestRecord is null || frame.TimeStamp < OldestRecord)
        {
            OldestRecord = frame.TimeStamp;
        }
        // Always replaced, since each live frame is taken as the latest.
        NewestFrame = frame;

    }


    private void CanService_StatusChangedUnsafe(object? sender, System.EventArgs e)
    {
        // Same hand-off to the UI thread as for frames, so IsOpen and Status change there.
        Dispatcher.UIThread.Post(() =>
        {
            UpdateDataFromCanService();
        });
    }
    private void UpdateDataFromCanService()
    {
        IsOpen = _canService.IsOpen;
        Status = _canService.Status;
    }

    private async Task RefreshOldestRecordAsync()
    {
        try
        {
            // Awaited off the UI thread. Only the property assignment is posted back.
            var oldest =await _backgroundLogger.GetOldestStoredFrameAsync();
            Dispatcher.UIThread.Post(() =>
            {
                // An empty store yields null, which keeps a time a live frame set meanwhile.
                OldestRecord = oldest?.Frame.TimeStamp ?? OldestRecord;
            });
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to read oldest stored frame");
        }
    }

    private async Task RefreshNewestRecordAsync()
    {
        try
        {
            // Falls back to null when the store is empty. The ??= below then keeps any frame
            // already set.
            var frame = await _backgroundLogger.GetNewestStoredFrameAsync();
            Dispatcher.UIThread.Post(() =>
            {
                // A live frame that arrived meanwhile is newer than the stored one.
                NewestFrame ??= frame?.Frame;
            });
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to get newest frame");
        }
    }

    private async Task RefreshStoredDataSizeBytesAsync()
    {
        try
        {
            // An exception in the read is caught and logged, and StoredDataSizeBytes keeps its
            // previous value.
            var size = await _backgroundLogger.GetSizeOfStoredDataAsync();
            Dispatcher.UIThread.Post(() =>
            {
                StoredDataSizeBytes = size;
            });
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to get size of stored data");
        }
    }
}
