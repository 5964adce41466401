using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Extensions.Logging;
using BRIRIREX.BackgroundLogging;
using BRIRIREX.HealthMonitor.Core;
using SkiaSharp;
using System;
using System.Threading;
using System.Threading.Tasks;
#nullable disable
namespace BRIRIREX.HealthMonitor.Logs
{
    /// <summary>
    /// Page model for exporting background logs. 
    /// This model is used by the UI to load and export log data for a specified date range. It interacts with the background 
    /// logging service to retrieve frames
    /// </summary>
    public class ExportLogsPageModel : ModelBase
    {
        /// <summary>
        /// The logger for this model
        /// </summary>
        private ILogger<ExportLogsPageModel> _logger; 

        /// <summary>
        /// Reference to background logger service.
        /// </summary>
        private IBackgroundLoggingService _backgroundLoggingService;

        /// <summary>
        /// Reference to background logger.
        /// </summary>
        private IBackgroundLogger _backgroundLogger;

        /// <summary>
        /// Start date for the log export. This is set to the oldest stored frame when the model is initialized.
        /// </summary>
        private DateTime? _logStartDate;
        public DateTime? LogStartDate
        {
            get => _logStartDate;
            set
            {
                // Assigning the current value, including null over null, raises no notification.
                if (value == _logStartDate) { return; }
                _logStartDate = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// End date for the log export. This is set to the newest stored frame when the model is initialized.
        /// </summary>
        private DateTime? _logEndDate;
        public DateTime? LogEndDate
        {
            get => _logEndDate;
            set
            {
                if (value == _logEndDate) { return; }
                _logEndDate = value;
                NotifyPropertyChanged();
            }
        }

        public ExportLogsPageModel(IBackgroundLoggingService backgroundLoggingService, IBackgroundLogger backgroundLogger, 
            ILogger<ExportLogsPageModel> logger)
        {
            _backgroundLoggingService = backgroundLoggingService;
            _backgroundLogger = backgroundLogger;
            _logger = logger;

            // Both refreshes start without being awaited, so the constructor returns before either
            // date is set. Each catches its own exceptions, so none goes unobserved.
            RefreshOldestRecordAsync();
            RefreshNewestRecordAsync();

            // Subscribe to background logging service events to update the time when new frames are logged.
            _backgroundLoggingService.FrameLoggedUnsafe += BackgroundLoggingService_FrameLoggedUnsafe;
        }

        /// <summary>
        /// Event handler for when a new frame is logged by the background logging service.
        /// Updates the <see cref="LogEndDate"/> to the timestamp of the latest frame.
        /// </summary>
        private void BackgroundLoggingService_FrameLoggedUnsafe(object sender, LogDataFrame e)
        {
            // Update the UI on the dispatcher thread (Avalonia UI thread).
            Dispatcher.UIThread.Post(() =>
            {
                // Each stored frame moves the end date to its timestamp, overwriting any end date
                // set before it.
                LogEndDate = e.TimeStamp;
            });
        }

        /// <summary>
        /// Updates the <see cref="LogStartDate"/> to the timestamp of the oldest stored log frame, 
        /// if one exists.
        /// </summary>
        private async Task RefreshOldestRecordAsync()
        {
            try
            {
                var oldest = await _backgroundLogger.GetOldestStoredFrameAsync();
                Dispatcher.UIThread.Post(() =>
                {
                   // Null when nothing is stored, which clears the start date.
                   LogStartDate = oldest?.Frame.TimeStamp;
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read oldest stored frame");
            }
        }

        /// <summary>
        /// Updates the <see cref="LogEndDate"/> to the timestamp of the newest stored log frame,
        /// if one exists.
        /// </summary>
        private async Task RefreshNewestRecordAsync()
        {
            try
            {
                var frame = await _backgroundLogger.GetNewestStoredFrameAsync();                
                Dispatcher.UIThread.Post(() =>
                {
                    LogEndDate = frame?.Frame.TimeStamp;
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to get newest frame");
            }
        }

        /// <summary>
        /// Loads the frames between the given start and end times.
        /// </summary>
        public async Task<LogDataSegment> GetFramesAsync(DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default)
        {
            var segments = await _backgroundLogger.GetFramesAsync(startTime, endTime, cancellationToken);
            // The stored result is combined into one LogDataSegment, whose Frames and Definitions
            // the methods below use.
            return LogDataSegmentMerger.Merge(segments);
        }

        /// <summary>
        /// Computes statistics about the frames between the given start and end times, loaded
        /// via <see cref="GetFramesAsync"/>.
        /// </summary>
        public async Task<BackgroundLogStats> GetFramesStatsAsync(DateTime startTime, DateTime endTime, CancellationToken cancellationToken)
        {
            var segment = await GetFramesAsync(startTime, endTime, cancellationToken);
            return new BackgroundLogStats(segment.Frames);
        }

        /// <summary>
        /// Loads the frames between <paramref name="startDate"/> and <paramref name="endDate"/>
        /// (dates only) and saves them to <paramref name="filePath"/> as an old-style binary
        /// measurement log (see <see cref="LegacyBackgroundLogWriter"/>).
        /// </summary>
        public async Task SaveLegacyDatFile(DateTime startDate, DateTime endDate, string filePath)
        {
            // Only the date parts are used. The start moves to midnight and the end to the last
            // tick of its day (23:59:59.9999999), so the whole end day is included; DateTime.Kind
            // is kept. Passing the same day twice exports just that day.
            var startTime = startDate.Date;
            var endTime = endDate.Date.AddDays(1).AddTicks(-1);

            // No cancellation token is passed, so once started the load and the write run to
            // completion.
            var segment = await GetFramesAsync(startTime, endTime);
            await LegacyBackgroundLogWriter.WriteAsync(segment.Frames, segment.Definitions, filePath, 1000);
        }
    }
}
