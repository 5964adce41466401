/*
 * A hosted background loop polls a compressor over CAN at a configured interval and publishes each
 * result as a status snapshot. The constructor turns the SDO definitions from
 * CompressorMonitorSettings into LogicalSdo holders (CompressorMonitorSdos with its SumitomoSdos
 * and CryomechRtuSdos groups), and these holders are reused every cycle. Each cycle reads the four
 * common SDOs and uses the compressor-type byte to pick the Sumitomo or Cryomech reading path. The
 * snapshot is marked as a communication error when the CAN service is closed or any read failed.
 * Publishing goes through the CompressorStatus setter, which stores the snapshot under a lock and
 * raises CompressorDataUpdatedUnsafe with a copy. The Cryomech temperature unit follows the user
 * setting through a PropertyChanged subscription, guarded by a reader/writer lock.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BRIRIREX.Can;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Settings;
using System.ComponentModel;
using System.Linq;

namespace BRIRIREX.HealthMonitor.Compressor
{
    public class CompressorMonitorBackgroundService : BackgroundService, ICompressorMonitor
    {
        private readonly ILogger<CompressorMonitorBackgroundService> _logger;

        /// <summary>
        /// Checked with IsOpen at the start of each cycle; every SDO request in this class goes
        /// through its ReadSdoAsync.
        /// </summary>
        private ICanService _canService;
        /// <summary>
        /// Kept so the PropertyChanged handler can read the current temperature unit from it.
        /// </summary>
        private UserAppSettings _userAppSettings;
        /// <summary>
        /// Built once in the constructor and reused every cycle; ReadSdo overwrites the Data
        /// buffers of these objects in place.
        /// </summary>
        private CompressorMonitorSdos _sdos;
        /// <summary>
        /// The constructor always replaces this default with the configured UpdateIntervalMs.
        /// </summary>
        private int _intervalMs = 1000; // Default polling interval in milliseconds.
        /// <summary>
        /// Used only by CryomechTemperatureUnits, to guard _cryomechTemperatureUnits.
        /// </summary>
        private ReaderWriterLockSlim _userAppSettingsLock = new();
        /// <summary>
        /// Read and written only through CryomechTemperatureUnits, so every access holds
        /// _userAppSettingsLock.
        /// </summary>
        private TemperatureUnits _cryomechTemperatureUnits;

        // Thread-safe access to the latest compressor data snapshot.
        private CompressorStatusSnapshot _compressorStatus = new();
        /// <summary>
        /// Held only while the snapshot is stored or copied, never while the event runs.
        /// </summary>
        private object _compressorStatusLock = new();
        /// <summary>
        /// The getter returns the stored snapshot reference itself, not a copy; event subscribers
        /// instead receive a separate copy made in the setter.
        /// </summary>
        public CompressorStatusSnapshot CompressorStatus 
        { 
            get
            {
                lock ( _compressorStatusLock )
                {
                    return _compressorStatus;
                }
            }
            set
            {
                CompressorStatusSnapshot d;
                lock (_compressorStatusLock)
                {
                    _compressorStatus = value;
                    // `with { }` clones through the record's virtual clone, so a
                    // SumitomoF70StatusSnapshot or CryomechRtuStatusSnapshot keeps its derived
                    // type in the copy.
                    d = value with { };
                }
                // Raised after the lock is released, so a slow handler does not hold the lock that
                // CompressorStatus readers need; handlers run synchronously on the thread that set
                // the property.
                CompressorDataUpdatedUnsafe?.Invoke(this, d);
            }
        }

        // Temperature units property for user settings.
        private TemperatureUnits CryomechTemperatureUnits
        {
            get
            {
                _userAppSettingsLock.EnterReadLock();
                try
                {
                    return _cryomechTemperatureUnits;
                }
                finally
                {
                    _userAppSettingsLock.ExitReadLock();
                }
            }
            set
            {
                // Compares through the getter, which takes and releases the read lock, so an
                // unchanged value never takes the write lock. The read lock must be released
                // first, because a default ReaderWriterLockSlim throws when a thread holding the
                // read lock enters the write lock.
                if (value == CryomechTemperatureUnits) return;
                _userAppSettingsLock.EnterWriteLock();
                try
                {
                    _cryomechTemperatureUnits = value;
                }
                finally { _userAppSettingsLock.ExitWriteLock(); }
            }
        }

        /// <summary>
        /// The interval is copied and the SDO holders are built from settings.Value once, here, for
        /// the lifetime of the instance.
        /// </summary>
        public CompressorMonitorBackgroundService(ICanService canService, 
            IOptions<CompressorMonitorSettings> settings, IUserSettingsService userSettingsService,
            ILogger<CompressorMonitorBackgroundService> logger)
        {
            _logger = logger;

            _canService = canService;
            _sdos = new CompressorMonitorSdos(settings.Value);
            _intervalMs = settings.Value.UpdateIntervalMs;
            _userAppSettings = userSettingsService.Settings;
            _userAppSettings.PropertyChanged += Settings_PropertyChanged;

            // Seeds the unit from the current setting; after this only Settings_PropertyChanged
            // updates it.
            CryomechTemperatureUnits = _userAppSettings.CryomechTemperatureUnits;
        }

        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the temperature-unit property is handled and other setting changes are ignored;
            // the new value is read from _userAppSettings, not from the sender.
            if (e.PropertyName == nameof(UserAppSettings.CryomechTemperatureUnits))
            {
                CryomechTemperatureUnits = _userAppSettings.CryomechTemperatureUnits;
            }
        }

        /// <summary>
        /// Runs until stoppingToken is cancelled, and each cycle publishes exactly one snapshot
        /// through CompressorStatus before waiting. Reads are awaited one after another, so a cycle
        /// lasts the sum of all SDO round trips plus _intervalMs; it is not a fixed-rate timer.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Compressor monitoring service started with interval {Interval} ms.", _intervalMs);

            while (!stoppingToken.IsCancellationRequested)
            {
                CompressorStatusSnapshot data = new();
                // Reset before any read, so a failure from the previous cycle cannot mark this
                // one.
                _readFailed = false;
                // The four common SDOs are read before the type is inspected, so they are
                // requested even when the type matches neither vendor.
                if (_canService.IsOpen)
                {
                    // Read values from the CAN device.
                    byte compressorType = (await ReadSdo(_sdos.CompressorTypeSdo, stoppingToken)).GetData<byte>();
                    sbyte status = (await ReadSdo(_sdos.CompressorStatusSdo, stoppingToken)).GetData<sbyte>();
                    ushort errorCode = (await ReadSdo(_sdos.CompressorErrorCodeSdo, stoppingToken)).GetData<ushort>();
                    float secondStageTemp = (await ReadSdo(_sdos.SecondStageTempSdo, stoppingToken)).GetData<float>();
                    // A type matching neither vendor leaves data as the default new snapshot, so
                    // the four common values just read are not published. That snapshot is marked
                    // as a communication error only if one of those reads failed.
                    if (compressorType == (byte)SumitomoVendorSpecificStatusBits.CompressorTypeSumitomo)
                    {
                        data = await GetSumitomoSnapshotAsync(compressorType, status, errorCode, secondStageTemp, stoppingToken);
                    }
                    else if (compressorType == (byte)CryomechRtuVendorSpecificStatusBits.CompressorTypeCryomechRtu)
                    {
                        // The unit is read from the property once and passed by value, so all four
                        // Cryomech temperatures in one cycle use the same unit even if the setting
                        // changes mid-cycle.
                        data = await GetCryomechSnapshotAsync(compressorType, status, errorCode, secondStageTemp, CryomechTemperatureUnits, stoppingToken);
                    }
                    if (_readFailed)
                    {
                        // The vendor methods always construct with communicationError false, and
                        // this overrides it. Because `with` keeps the runtime type, the vendor
                        // fields stay in the snapshot, and any field whose read failed holds the
                        // value decoded from its cleared buffer.
                        data = data with { CommunicationError = true };
                    }
                }
                else
                {
                    _logger.LogWarning("CAN service is closed.");
                    // No reads are attempted while the CAN service is closed, and this warning
                    // repeats on every cycle while it stays closed.
                    data = new CompressorStatusSnapshot() { CommunicationError = true};
                }
                // Reached on every path, including a closed bus, so subscribers get one event per
                // cycle.
                CompressorStatus = data;
                try
                {
                    // Cancellation during the delay surfaces as TaskCanceledException and ends the
                    // loop at once. Cancellation seen by the while condition ends it without the
                    // log line below.
                    await Task.Delay(_intervalMs, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    _logger.LogInformation("Compressor monitoring service is stopping due to cancellation.");
                    break;
                }
            }

            _logger.LogInformation("Compressor monitoring service has stopped.");
        }

        /// <summary>
        /// Reads the ten Sumitomo SDOs in a fixed order after the common ones. ReadSdo returns the
        /// shared LogicalSdo, so each GetData call must run before that same SDO is read again,
        /// which here is the next cycle.
        /// </summary>
        private async Task<SumitomoF70StatusSnapshot> GetSumitomoSnapshotAsync(byte compressorType, sbyte status, ushort errorCode, float secondStageTemp, CancellationToken stoppingToken)
        {
            var temp1  = (await ReadSdo(_sdos.SumitomoSdos.Temperature1Sdo, stoppingToken)).GetData<ushort>();
            var temp2   = (await ReadSdo(_sdos.SumitomoSdos.Temperature2Sdo, stoppingToken)).GetData<ushort>();
            var temp3   = (await ReadSdo(_sdos.SumitomoSdos.Temperature3Sdo, stoppingToken)).GetData<ushort>();
            var temp4   = (await ReadSdo(_sdos.SumitomoSdos.Temperature4Sdo, stoppingToken)).GetData<ushort>();
            var pressure1 = (await ReadSdo(_sdos.SumitomoSdos.Pressure1Sdo, stoppingToken)).GetData<ushort>();
            var pressure2 = (await ReadSdo(_sdos.SumitomoSdos.Pressure2Sdo, stoppingToken)).GetData<ushort>();
            var sumitomoStatus = (await ReadSdo(_sdos.SumitomoSdos.StatusSdo, stoppingToken)).GetData<ushort>();
            var version = (await ReadSdo(_sdos.SumitomoSdos.VersionSdo, stoppingToken)).GetData<float>();
            var hours = (await ReadSdo(_sdos.SumitomoSdos.HoursSdo, stoppingToken)).GetData<float>();
            var errorString = (await ReadSdo(_sdos.SumitomoSdos.ErrorStringSdo, stoppingToken)).GetData<string>();

            return new SumitomoF70StatusSnapshot(
                communicationError: false,
                compressorType: compressorType,
                status: status,
                errorCode: errorCode,
                secondStageTemp: secondStageTemp,
                temperature1: temp1,
                temperature2: temp2,
                temperature3: temp3,
                temperature4: temp4,
                pressure1: pressure1,
                pressure2: pressure2,
                sumitomoStatus: sumitomoStatus,
                version: version,
                hours: hours,
                errorString: errorString
            );
        }

        /// <summary>
        /// Reads seventeen Cryomech SDOs in order. Only one branch of each temperature conditional
        /// runs, so each temperature SDO is requested once per cycle.
        /// </summary>
        private async Task<CryomechRtuStatusSnapshot> GetCryomechSnapshotAsync(byte compressorType, sbyte status, ushort errorCode, float secondStageTemp, TemperatureUnits units, CancellationToken stoppingToken)
        {
            var enableDisable = (await ReadSdo(_sdos.CryomechRtuSdos.EnableDisableSdo, stoppingToken)).GetData<short>();
            var operatingState = (await ReadSdo(_sdos.CryomechRtuSdos.OperatingStateSdo, stoppingToken)).GetData<short>();
            var compressorRunning = (await ReadSdo(_sdos.CryomechRtuSdos.CompressorRunningSdo, stoppingToken)).GetData<short>();
            var warningState = (await ReadSdo(_sdos.CryomechRtuSdos.WarningStateSdo, stoppingToken)).GetData<float>();
            var alarmState = (await ReadSdo(_sdos.CryomechRtuSdos.AlarmStateSdo, stoppingToken)).GetData<float>();
            // With Fahrenheit units the reading goes through FahrenheitToCelsius and
            // Convert.ToSingle. With any other unit the raw float is stored unchanged. The three
            // temperatures below repeat this pattern.
            var coolantInTemp = units == TemperatureUnits.Fahrenheit
                ? Convert.ToSingle(Core.TemperatureConvert.FahrenheitToCelsius((await ReadSdo(_sdos.CryomechRtuSdos.CoolantInTempSdo, stoppingToken)).GetData<float>()))
                : (await ReadSdo(_sdos.CryomechRtuSdos.CoolantInTempSdo, stoppingToken)).GetData<float>();
            var coolantOutTemp = units == TemperatureUnits.Fahrenheit
                 ? Convert.ToSingle(Core.TemperatureConvert.FahrenheitToCelsius((await ReadSdo(_sdos.CryomechRtuSdos.CoolantOutTempSdo, stoppingToken)).GetData<float>()))
                 : (await ReadSdo(_sdos.CryomechRtuSdos.CoolantOutTempSdo, stoppingToken)).GetData<float>();
            var oilTemp = units == TemperatureUnits.Fahrenheit
                 ? Convert.ToSingle(Core.TemperatureConvert.FahrenheitToCelsius((await ReadSdo(_sdos.CryomechRtuSdos.OilTempSdo, stoppingToken)).GetData<float>()))
                 : (await ReadSdo(_sdos.CryomechRtuSdos.OilTempSdo, stoppingToken)).GetData<float>();
            var heliumTemp = units == TemperatureUnits.Fahrenheit
                 ? Convert.ToSingle(Core.TemperatureConvert.FahrenheitToCelsius((await ReadSdo(_sdos.CryomechRtuSdos.HeliumTempSdo, stoppingToken)).GetData<float>()))
                 : (await ReadSdo(_sdos.CryomechRtuSdos.HeliumTempSdo, stoppingToken)).GetData<float>();
            var lowPressure = (await ReadSdo(_sdos.CryomechRtuSdos.LowPressureSdo, stoppingToken)).GetData<float>();
            var lowPressureAverage = (await ReadSdo(_sdos.CryomechRtuSdos.LowPressureAverageSdo, stoppingToken)).GetData<float>();
            var highPressure = (await ReadSdo(_sdos.CryomechRtuSdos.HighPressureSdo, stoppingToken)).GetData<float>();
            var highPressureAverage = (await ReadSdo(_sdos.CryomechRtuSdos.HighPressureAverageSdo, stoppingToken)).GetData<float>();
            var deltaPressureAverage = (await ReadSdo(_sdos.CryomechRtuSdos.DeltaPressureAverageSdo, stoppingToken)).GetData<float>();
            var motorCurrent = (await ReadSdo(_sdos.CryomechRtuSdos.MotorCurrentSdo, stoppingToken)).GetData<float>();
            var hours = (await ReadSdo(_sdos.CryomechRtuSdos.HoursSdo, stoppingToken)).GetData<float>();
            var errorString = (await ReadSdo(_sdos.CryomechRtuSdos.ErrorStringSdo, stoppingToken)).GetData<string>();

            return new CryomechRtuStatusSnapshot(
                communicationError: false,
                compressorType: compressorType,
                status: status,
                errorCode: errorCode,
                secondStageTemp: secondStageTemp,
                enableDisable: enableDisable,
                operatingState: operatingState,
                compressorRunning: compressorRunning,
                warningState: warningState,
                alarmState: alarmState,
                coolantInTemp: coolantInTemp,
                coolantOutTemp: coolantOutTemp,
                oilTemp: oilTemp,
                heliumTemp: heliumTemp,
                lowPressure: lowPressure,
                lowPressureAverage: lowPressureAverage,
                highPressure: highPressure,
                highPressureAverage: highPressureAverage,
                deltaPressureAverage: deltaPressureAverage,
                motorCurrent: motorCurrent,
                hours: hours,
                errorString: errorString
            );
        }

        /// <summary>
        /// Holds the last logged error message per (NodeId, Index, SubIndex). ReadSdo uses it to
        /// log a failure once per distinct message and a recovery once. It is touched only from the
        /// polling loop, which reads one SDO at a time, so it has no lock.
        /// </summary>
        private Dictionary<(byte, ushort, byte), string> _sdoLastErrorMessage = new();

        /// <summary>
        /// Set by a read that failed in the current cycle, so the cycle's snapshot is published as
        /// a communication error instead of zeroed values.
        /// </summary>
        private bool _readFailed;

        /// <summary>
        /// Any exception from the request or the copy is caught, logged at most once per distinct
        /// message, and turned into a cleared buffer plus _readFailed, so one failed SDO does not
        /// stop the cycle. The returned object is the same LogicalSdo that was passed in.
        /// </summary>
        private async Task<LogicalSdo> ReadSdo(LogicalSdo sdo, CancellationToken stoppingToken)
        {
            try
            {
                var sdoResp = await _canService.ReadSdoAsync(sdo.NodeId, sdo.Index, sdo.SubIndex, stoppingToken);
                // DataLength records how many bytes the device returned, and Array.Copy writes
                // only that many. A response longer than Data makes Array.Copy throw, and the
                // catch below treats that as a failed read.
                sdo.DataLength = (ushort)sdoResp.Data.Length;
                Array.Copy(sdoResp.Data, sdo.Data, sdoResp.Data.Length);
                // Remove returns true only if this SDO had a logged error. Example: node 0x05,
                // index 0x6600, subindex 0x02 fails with the same message for three cycles, giving
                // one error log. The next success logs one recovery and removes the entry, so a
                // later failure logs again.
                if (_sdoLastErrorMessage.Remove((sdo.NodeId, sdo.Index, sdo.SubIndex)))
                {
                    _logger?.LogInformation("SDO recovered: Node {nodeId}, Index 0x{index:X4}, SubIndex {subIndex}",
                        sdo.NodeId, sdo.Index, sdo.SubIndex);
                }
            }
            catch (Exception ex)
            {
                var key = (sdo.NodeId, sdo.Index, sdo.SubIndex);
                var msg = $"Error reading SDO - Node {sdo.NodeId} 0x{sdo.Index:X4}.{sdo.SubIndex:X} '{sdo.Name}': {ex.Message}";
                // Logs when this key has no entry or the new message text differs from the stored
                // one, then stores the new text. Repeated identical failures stay silent.
                if (!_sdoLastErrorMessage.TryGetValue(key, out var lastMsg) || lastMsg != msg)
                {
                    _logger?.LogError("Error reading SDO - Node {node} 0x{index:X4}.{subIndex:X} '{name}': {message}",
                        sdo.NodeId, sdo.Index, sdo.SubIndex, sdo.Name, ex.Message);
                    _sdoLastErrorMessage[key] = msg;
                }
                // Zeroes the reused buffer, so the caller decodes cleared bytes instead of the
                // previous cycle's data; DataLength keeps its last value.
                Array.Clear(sdo.Data);
                _readFailed = true;
            }

            return sdo;
        }

        /// <summary>
        /// Raised after each polling cycle when new compressor data is available. The event argument is a
        /// <see cref="CompressorStatusSnapshot"/> instance containing the polled status fields.
        /// </summary>
        public event EventHandler<CompressorStatusSnapshot>? CompressorDataUpdatedUnsafe;
    }

    /// <summary>
    /// Each Sumitomo SdoDefinition is resolved into a LogicalSdo once. The private setters fix
    /// which objects are held, while ReadSdo still rewrites each object's Data.
    /// </summary>
    public class SumitomoSdos
    {
        public LogicalSdo Temperature1Sdo { get; private set; }
        public LogicalSdo Temperature2Sdo { get; private set; }
        public LogicalSdo Temperature3Sdo { get; private set; }
        public LogicalSdo Temperature4Sdo { get; private set; }
        public LogicalSdo Pressure1Sdo { get; private set; }
        public LogicalSdo Pressure2Sdo { get; private set; }
        public LogicalSdo StatusSdo { get; private set; }
        public LogicalSdo VersionSdo { get; private set; }
        public LogicalSdo HoursSdo { get; private set; }
        public LogicalSdo ErrorStringSdo { get; private set; }

        public SumitomoSdos(SumitomoSdoDefinitions defs)
        {
            Temperature1Sdo = LogicalSdo.FromSdoSetting(defs.Temperature1Sdo);
            Temperature2Sdo = LogicalSdo.FromSdoSetting(defs.Temperature2Sdo);
            Temperature3Sdo = LogicalSdo.FromSdoSetting(defs.Temperature3Sdo);
            Temperature4Sdo = LogicalSdo.FromSdoSetting(defs.Temperature4Sdo);
            Pressure1Sdo = LogicalSdo.FromSdoSetting(defs.Pressure1Sdo);
            Pressure2Sdo = LogicalSdo.FromSdoSetting(defs.Pressure2Sdo);
            StatusSdo = LogicalSdo.FromSdoSetting(defs.StatusSdo);
            VersionSdo = LogicalSdo.FromSdoSetting(defs.VersionSdo);
            HoursSdo = LogicalSdo.FromSdoSetting(defs.HoursSdo);
            ErrorStringSdo = LogicalSdo.FromSdoSetting(defs.ErrorStringSdo);
        }
    }

    /// <summary>
    /// Same pattern as SumitomoSdos, covering the seventeen Cryomech SDOs read by
    /// GetCryomechSnapshotAsync.
    /// </summary>
    public class CryomechRtuSdos
    {
        public LogicalSdo EnableDisableSdo { get; private set; }
        public LogicalSdo OperatingStateSdo { get; private set; }
        public LogicalSdo CompressorRunningSdo { get; private set; }
        public LogicalSdo WarningStateSdo { get; private set; }
        public LogicalSdo AlarmStateSdo { get; private set; }
        public LogicalSdo CoolantInTempSdo { get; private set; }
        public LogicalSdo CoolantOutTempSdo { get; private set; }
        public LogicalSdo OilTempSdo { get; private set; }
        public LogicalSdo HeliumTempSdo { get; private set; }
        public LogicalSdo LowPressureSdo { get; private set; }
        public LogicalSdo LowPressureAverageSdo { get; private set; }
        public LogicalSdo HighPressureSdo { get; private set; }
        public LogicalSdo HighPressureAverageSdo { get; private set; }
        public LogicalSdo DeltaPressureAverageSdo { get; private set; }
        public LogicalSdo MotorCurrentSdo { get; private set; }
        public LogicalSdo HoursSdo { get; private set; }
        public LogicalSdo ErrorStringSdo { get; private set; }

        public CryomechRtuSdos(CryomechRtuSdoDefinitions defs)
        {
            EnableDisableSdo = LogicalSdo.FromSdoSetting(defs.EnableDisableSdo);
            OperatingStateSdo = LogicalSdo.FromSdoSetting(defs.OperatingStateSdo);
            CompressorRunningSdo = LogicalSdo.FromSdoSetting(defs.CompressorRunningSdo);
            WarningStateSdo = LogicalSdo.FromSdoSetting(defs.WarningStateSdo);
            AlarmStateSdo = LogicalSdo.FromSdoSetting(defs.AlarmStateSdo);
            CoolantInTempSdo = LogicalSdo.FromSdoSetting(defs.CoolantInTempSdo);
            CoolantOutTempSdo = LogicalSdo.FromSdoSetting(defs.CoolantOutTempSdo);
            OilTempSdo = LogicalSdo.FromSdoSetting(defs.OilTempSdo);
            HeliumTempSdo = LogicalSdo.FromSdoSetting(defs.HeliumTempSdo);
            LowPressureSdo = LogicalSdo.FromSdoSetting(defs.LowPressureSdo);
            LowPressureAverageSdo = LogicalSdo.FromSdoSetting(defs.LowPressureAverageSdo);
            HighPressureSdo = LogicalSdo.FromSdoSetting(defs.HighPressureSdo);
            HighPressureAverageSdo = LogicalSdo.FromSdoSetting(defs.HighPressureAverageSdo);
            DeltaPressureAverageSdo = LogicalSdo.FromSdoSetting(defs.DeltaPressureAverageSdo);
            MotorCurrentSdo = LogicalSdo.FromSdoSetting(defs.MotorCurrentSdo);
            HoursSdo = LogicalSdo.FromSdoSetting(defs.HoursSdo);
            ErrorStringSdo = LogicalSdo.FromSdoSetting(defs.ErrorStringSdo);
        }
    }

    /// <summary>
    /// Holds the four SDOs read every cycle plus both vendor groups; a cycle reads at most one of
    /// the two groups.
    /// </summary>
    public class CompressorMonitorSdos
    {
        public LogicalSdo CompressorStatusSdo { get; private set; }
        public LogicalSdo CompressorErrorCodeSdo { get; private set; }
        public LogicalSdo CompressorTypeSdo { get; private set; }
        public LogicalSdo SecondStageTempSdo { get; private set; }

        public SumitomoSdos SumitomoSdos { get; private set; }
        public CryomechRtuSdos CryomechRtuSdos { get; private set; }

        public CompressorMonitorSdos(CompressorMonitorSettings settings)
        {
            CompressorStatusSdo = LogicalSdo.FromSdoSetting(settings.CompressorStatusSdo);
            CompressorErrorCodeSdo = LogicalSdo.FromSdoSetting(settings.CompressorErrorCodeSdo);
            CompressorTypeSdo = LogicalSdo.FromSdoSetting(settings.CompressorTypeSdo);
            SecondStageTempSdo = LogicalSdo.FromSdoSetting(settings.SecondStageTempSdo);
            SumitomoSdos = new SumitomoSdos(settings.SumitomoSdos);
            CryomechRtuSdos = new CryomechRtuSdos(settings.CryomechRtuSdos);
        }
    }
}
