using LiveChartsCore.Defaults;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BRIRIREX.BackgroundLogging;
using BRIRIREX.Can;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
#nullable disable
namespace BRIRIREX.HealthMonitor.Logs
{
    /// <summary>
    /// Background logging service, which is responsible for monitoring CAN and logging data at a regular interval.
    /// </summary>
    public class BackgroundLoggingService : BackgroundService, IBackgroundLoggingService
    {
        /// <summary>
        /// The service providing access to CAN communication. This is used to read SDOs and check CAN status.
        /// </summary>
        private ICanService _canService;
        /// <summary>
        /// The logger for this service, used to log information, warnings, and errors related to the background logging process.
        /// </summary>
        private ILogger<BackgroundLoggingService> _logger;

        /// <summary>
        /// The background logger instance, responsible for logging data frames to the appropriate storage (e.g., file, database).
        /// </summary>
        private IBackgroundLogger _backgroundLogger;

        /// <summary>
        /// The compressor monitor instance, responsible for providing access to the current status of the compressor, 
        /// which is logged alongside other data frames.
        /// </summary>
        private ICompressorMonitor _compressorMonitor;

        /// <summary>
        /// The definitions of the compressor data that should be captured and logged as part of the background logging process.
        /// </summary>
        private CompressorDefinitions _compressorDataDefinitions;

        /// <summary>
        /// Data definitions for log data
        /// </summary>
        public LogDataDefinition[] LogDataDefinitions { get; private set; }

        /// <summary>
        /// Event that is raised when a new frame is logged. This allows other components to react to new data being logged, 
        /// such as updating the UI or performing additional processing.
        /// </summary>
        public event EventHandler<LogDataFrame> FrameLoggedUnsafe;

        /// <summary>
        /// The interval in milliseconds at which the service should capture and log data frames. 
        /// This is set based on the configuration settings and determines how frequently the background logging occurs.
        /// </summary>
        private int _intervalMs = 20000;

        /// <summary>
        /// A dictionary that maps SDO definitions to their corresponding LogicalSdo raw data and utility functions
        /// </summary>
        private Dictionary<ushort, LogicalSdo> _sdoDataMap = new Dictionary<ushort, LogicalSdo>();

        /// <summary>
        /// Last error message per SDO, used to suppress repetitive identical error log entries.
        /// </summary>
        private Dictionary<ushort, string> _sdoLastErrorMessage = new Dictionary<ushort, string>();

        /// <summary>
        /// Last CANopen error code reported per SDO, used to suppress repetitive identical error log entries when
        /// a read returns a device-reported abort rather than a transport exception.
        /// </summary>
        private Dictionary<ushort, uint> _sdoLastCanopenErrorCode = new Dictionary<ushort, uint>();

        /// <summary>
        /// Initializes a new instance of the BackgroundLoggingService class
        /// </summary>
        public BackgroundLoggingService(ICanService canService, ILogger<BackgroundLoggingService> logger, IBackgroundLogger backgroundLogger, IOptions<BackgroundLoggingServiceSettings> settings, ICompressorMonitor compressorMonitor)
        {
            _canService = canService;
            _logger = logger;
            _backgroundLogger = backgroundLogger;
            _compressorMonitor = compressorMonitor;
            _compressorDataDefinitions = settings.Value.CompressorDataDefinitions;
            // The interval is passed unchanged to Task.Delay between cycles. 20000 waits 20 s, 0
            // runs cycles back to back, -1 waits indefinitely, and any other negative value makes
            // Task.Delay throw on the first cycle.
            _intervalMs = settings.Value.Interval;

            // set values
            LogDataDefinitions = settings.Value.LogDataDefinitions?.ToArray() ?? Array.Empty<LogDataDefinition>();
            // The background logger receives every configured definition. That includes
            // definitions dropped by the mapping checks below and those filled from compressor
            // data, so it knows of IDs that no SDO read will ever supply.
            _backgroundLogger.SetDataDefinitions(LogDataDefinitions);

            // populate conversion map
            foreach(var map in settings.Value.SDOs)
            {
                // Invalid map entries are logged and skipped rather than thrown, so construction
                // always completes. The service may end up with fewer SDOs than configured; the
                // actual count is reported when ExecuteAsync starts.
                if (map.SDO == null)
                {
                    _logger.LogError($"Map defines an entry for LogDefinitionId {map.LogDefinitionId} but SDO is null");
                    continue;
                }

                var rawSdo = LogicalSdo.FromSdoSetting(map.SDO);

                // If several definitions share an Id, only the first one's data type is checked.
                var logDef = LogDataDefinitions.FirstOrDefault(d => d.Id == map.LogDefinitionId);
                if (logDef == null)
                {
                    _logger.LogError($"Map defines an entry for LogDefinitionId {map.LogDefinitionId} but no definition with that ID exists");
                    continue;
                }

                // the log definition id must match that of the SDO being mapped to it
                var valid = (logDef.DataType, rawSdo.DataType) switch
                {
                    (LogDataDefinitionType.Signed8,    SdoDataType.Signed8)    => true,
                    (LogDataDefinitionType.Signed16,   SdoDataType.Signed16)   => true,
                    (LogDataDefinitionType.Signed32,   SdoDataType.Signed32)   => true,
                    (LogDataDefinitionType.Signed64,   SdoDataType.Signed64)   => true,
                    (LogDataDefinitionType.Unsigned8,  SdoDataType.Unsigned8)  => true,
                    (LogDataDefinitionType.Unsigned16, SdoDataType.Unsigned16) => true,
                    (LogDataDefinitionType.Unsigned32, SdoDataType.Unsigned32) => true,
                    (LogDataDefinitionType.Unsigned64, SdoDataType.Unsigned64) => true,
                    (LogDataDefinitionType.Float32,    SdoDataType.Float32)    => true,
                    _ => false,
                };

                // Only identical type pairs are accepted. Any other combination, including an SDO
                // type not listed above, drops the entry.
                if (!valid)
                {
                    _logger.LogError($"Definition {logDef.Id} with type {logDef.DataType} is mapped to SDO with type {rawSdo.DataType}");
                    continue;
                }

                // The map is keyed by definition ID, so the first valid entry for an ID wins and
                // later ones are dropped. This check comes after the type check, so an earlier
                // entry with a wrong type does not block a later correct one.
                if(_sdoDataMap.ContainsKey(map.LogDefinitionId))
                {
                    _logger.LogError($"Map already has LogDataDefinition {map.LogDefinitionId} mapped. {map}");
                    continue;
                }

                // check if the log definition ID is used by the compressor data definitions as their data is handled separately, 
                // so we don't want to allow mapping an SDO to the same log definition ID as the compressor data
                var compressorIds = _compressorDataDefinitions.GetAllIds();
                // The IDs of both compressor models are reserved, whichever compressor is
                // connected. Unset compressor IDs default to 0, so with an incomplete compressor
                // section an SDO mapped to definition 0 is rejected here.
                if (compressorIds.Contains(map.LogDefinitionId))
                {
                    _logger.LogError($"LogDefinitionId {map.LogDefinitionId} is mapped to compressor data and cannot be mapped to an SDO. {map}");
                    continue;
                }

                // The key becomes the LogDataItem Id. The LogicalSdo instance is reused as the
                // byte buffer for every later read of that SDO.
                _sdoDataMap.Add(map.LogDefinitionId, rawSdo);
            }

            _logger.LogInformation("{name} created", nameof(BackgroundLoggingService));
        }

        /// <summary>
        /// Each pass recovers CAN if needed, reads every mapped SDO, appends compressor values,
        /// stores the frame, then waits. The wait starts after the work, so the period is the
        /// interval plus the time spent reading and storing.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("BackgroundLoggingService started with interval {Interval} ms and {SdoCount} SDOs to monitor.", _intervalMs, _sdoDataMap.Count);

            try
            {
                while (stoppingToken.IsCancellationRequested == false)
                {
                    // check if can recovery is needed
                    if(_canService.IsOpen == false)
                    {
                        _logger.LogWarning("CAN is closed, requesting recovery.");
                        // Recovery honours the stopping token. Cancellation here lands in the
                        // outer catch and ends the loop.
                        await _canService.RequestRecoveryAsync(stoppingToken);
                    }

                    // check if can is open after attempted recovery
                    if (_canService.IsOpen == false)
                    {
                        // No frame is built in this cycle, so compressor values are not logged
                        // either while CAN stays closed, even though they do not come from CAN.
                        _logger.LogWarning("CAN is still closed, skipping frame capture.");
                    }
                    else
                    {
                        // create data frame
                        var dataFrame = new LogDataFrame();

                        // read SDOs and add log data items
                        foreach (var kvp in _sdoDataMap)
                        {
                            // Checked before each read so a stop request does not have to wait for
                            // the rest of the map.
                            stoppingToken.ThrowIfCancellationRequested();

                            try
                            {
                                _logger.LogDebug("Reading SDO {@sdo}", kvp.Value);

                                var readResult = await _canService.ReadSdoAsync(kvp.Value.NodeId, kvp.Value.Index, kvp.Value.SubIndex, stoppingToken);

                                // Update the cached byte data with the SDO's current bytes.
                                kvp.Value.DataLength = (ushort)readResult.Data.Length;
                                Array.Copy(readResult.Data, kvp.Value.Data, readResult.Data.Length);

                                // A read that returns without throwing clears the exception state
                                // even when the device reports an abort. The two conditions are
                                // tracked in separate dictionaries.
                                if (_sdoLastErrorMessage.Remove(kvp.Key))
                                {
                                    _logger.LogInformation("SDO read recovered - Node {nodeId} 0x{index:x4}.{subIndex:X} '{name}'",
                                        kvp.Value.NodeId, kvp.Value.Index, kvp.Value.SubIndex, kvp.Value.Name);
                                }

                                if (readResult.HasError)
                                {
                                    // The abort is logged only when its code differs from the last
                                    // one recorded for this SDO. A persistent abort therefore
                                    // produces one warning instead of one per cycle.
                                    if (_sdoLastCanopenErrorCode.TryGetValue(kvp.Key, out var lastCode) == false
                                        || lastCode != readResult.ErrorCode)
                                    {
                                        _logger.LogWarning("SDO read for Node {nodeId} 0x{index:x4}.{subIndex:X} '{name}' reported CANopen error 0x{code:X8} - {description}",
                                            kvp.Value.NodeId, kvp.Value.Index, kvp.Value.SubIndex, kvp.Value.Name, readResult.ErrorCode, readResult.Error.Description);
                                        _sdoLastCanopenErrorCode[kvp.Key] = readResult.ErrorCode;
                                    }
                                    // An aborted read carries no current value, so the SDO is left
                                    // out of this frame like a failed one.
                                    continue;
                                }
                                else if (_sdoLastCanopenErrorCode.Remove(kvp.Key))
                                {
                                    // Remove returns true only if an abort had been recorded, so
                                    // this message appears once per recovery.
                                    _logger.LogInformation("SDO CANopen error cleared - Node {nodeId} 0x{index:x4}.{subIndex:X} '{name}'",
                                        kvp.Value.NodeId, kvp.Value.Index, kvp.Value.SubIndex, kvp.Value.Name);
                                }
                            }
                            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                            {
                                // Only cancellation of the stopping token ends the loop. An
                                // OperationCanceledException from any other source, such as a
                                // timeout inside the read, falls through to the next catch and
                                // counts as a failed read.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Suppression compares message text, so a read failing with a
                                // different message is logged again. The entry is cleared by the
                                // next read that does not throw.
                                if (_sdoLastErrorMessage.TryGetValue(kvp.Key, out var lastMessage) == false
                                    || lastMessage != ex.Message)
                                {
                                    _logger.LogError("Error reading SDO - Node {nodeId} 0x{index:x4}.{subIndex:X} '{name}': {ex}",
                                        kvp.Value.NodeId, kvp.Value.Index, kvp.Value.SubIndex, kvp.Value.Name, ex.Message);
                                    _sdoLastErrorMessage[kvp.Key] = ex.Message;
                                }
                                // A failed SDO is left out of this frame, so a frame can hold
                                // fewer items than the map.
                                continue;
                            }

                            dataFrame.Values.Add(new LogDataItem
                            {
                                Id = kvp.Key,
                                Value = kvp.Value.GetData()
                            });
                        }

                        // Lets a stop request that arrived during the last SDO read end the loop
                        // before compressor values are gathered.
                        stoppingToken.ThrowIfCancellationRequested();

                        // add compressor status items
                        var compressorStatus = _compressorMonitor.CompressorStatus;
                        // On a communication error no compressor item is added, not even the
                        // model-independent ones.
                        if (compressorStatus.CommunicationError == false)
                        {
                            // These four items are added for every compressor type; the
                            // model-specific blocks below only add to them.
                            dataFrame.Values.Add(new LogDataItem
                            {
                                Id = _compressorDataDefinitions.Status,
                                Value = compressorStatus.Status
                            });
                            dataFrame.Values.Add(new LogDataItem
                            {
                                Id = _compressorDataDefinitions.CompressorType,
                                Value = compressorStatus.CompressorType
                            });
                            dataFrame.Values.Add(new LogDataItem
                            {
                                Id = _compressorDataDefinitions.ErrorCode,
                                Value = compressorStatus.ErrorCode
                            });
                            dataFrame.Values.Add(new LogDataItem
                            {
                                Id = _compressorDataDefinitions.ElapsedHours,
                                Value = compressorStatus.Hours
                            });

                            // A snapshot of any other type contributes only the four common items
                            // above.
                            if(compressorStatus is SumitomoF70StatusSnapshot s)
                            {
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Temperature1,
                                    Value = s.Temperature1
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Temperature2,
                                    Value = s.Temperature2
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Temperature3,
                                    Value = s.Temperature3
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Temperature4,
                                    Value = s.Temperature4
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Pressure1,
                                    Value = s.Pressure1
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Pressure2,
                                    Value = s.Pressure2
                                });

                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Status,
                                    Value = s.SumitomoStatus
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.SumitomoF70.Version,
                                    Value = s.Version
                                });
                            }
                            else if(compressorStatus is CryomechRtuStatusSnapshot c)
                            {
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.EnableDisable,
                                    Value = c.EnableDisable
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.OperatingState,
                                    Value = c.OperatingState
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.CompressorRunning,
                                    Value = c.CompressorRunning
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.WarningState,
                                    Value = c.WarningState
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.AlarmState,
                                    Value = c.AlarmState
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.CoolantInTemp,
                                    Value = c.CoolantInTemp
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.CoolantOutTemp,
                                    Value = c.CoolantOutTemp
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.OilTemp,
                                    Value = c.OilTemp
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.LowPressure,
                                    Value = c.LowPressure
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.LowPressureAverage,
                                    Value = c.LowPressureAverage
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.HighPressure,
                                    Value = c.HighPressure
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.HighPressureAverage,
                                    Value = c.HighPressureAverage
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.DeltaPressureAverage,
                                    Value = c.DeltaPressureAverage
                                });
                                dataFrame.Values.Add(new LogDataItem
                                {
                                    Id = _compressorDataDefinitions.CryomechRtu.MotorCurrent,
                                    Value = c.MotorCurrent
                                });
                            }
                        }

                        // An empty frame is neither stored nor announced; this happens when every
                        // SDO read failed and the compressor reported a communication error.
                        // FrameLoggedUnsafe handlers run on this service's thread after the frame
                        // is stored, so UI code must marshal to its own thread.
                        if (dataFrame.Values.Count > 0)
                        {
                            try
                            {
                                // log frame
                                await _backgroundLogger.LogFrameAsync(dataFrame, stoppingToken);

                                // call the event for the frame logged
                                FrameLoggedUnsafe?.Invoke(this, dataFrame);
                            }
                            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                            {
                                // A failed store or handler loses this frame only; logging goes
                                // on with the next cycle.
                                _logger.LogError("Error logging frame: {ex}", ex.Message);
                            }
                        }
                    }              

                    // wait for next period
                    await Task.Delay(_intervalMs, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // gracefully handle cancellation
                _logger.LogInformation($"BackgroundLoggingService is stopping due to cancellation.");
            }

            // Reached only after a stop through the stopping token; any other exception that
            // leaves the loop escapes ExecuteAsync before this line.
            _logger.LogInformation($"BackgroundLoggingService has stopped.");
        }
    }
}
