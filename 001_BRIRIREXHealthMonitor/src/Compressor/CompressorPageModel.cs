/*
 * Drives a compressor status page. It subscribes to the compressor monitor's data-updated event,
 * posts each snapshot onto the Avalonia UI thread, and copies the readings into bindable
 * properties there. Each reading is checked against warning and error thresholds, which are chosen
 * by compressor type and, for pressure and second-stage temperature, by whether the compressor is
 * running. The hours reading is shown relative to a service baseline held in the shared user
 * settings. Every property setter returns early when the value is unchanged, so bindings are
 * notified only on real changes.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Settings;

namespace BRIRIREX.HealthMonitor.Compressor
{
    public class CompressorPageModel : ModelBase
    {
        /// <summary>
        /// Source of status snapshots; the constructor hooks its CompressorDataUpdatedUnsafe event.
        /// </summary>
        private ICompressorMonitor _compressorMonitor;
        /// <summary>
        /// Threshold sets read once from options in the constructor. Only Sumitomo and Cryomech RTU
        /// types have their own sets; any other type gets freshly constructed ranges in
        /// UpdateFromData.
        /// </summary>
        private CompressorRanges _sumitomoRanges;
        private CompressorRanges _cryomechRtuRanges;

        // References.        
        private readonly ILogger<CompressorPageModel> _logger;
        /// <summary>
        /// Shared user settings object; its LastCompressorServiceHours is the baseline subtracted
        /// from the raw hours reading.
        /// </summary>
        private UserAppSettings _userAppSettings;

        /// <summary>
        /// Summary error flag, recomputed at the end of every UpdateFromData from the
        /// communication, compressor and per-reading error flags.
        /// </summary>
        private bool _hasError = false;
        public bool HasError
        {
            get { return _hasError; }
            set
            {
                if (value == _hasError) return;
                _hasError = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Summary warning flag; UpdateFromData forces it false whenever HasError is true, so at
        /// most one of the two is set.
        /// </summary>
        private bool _hasWarning = false;
        public bool HasWarning
        {
            get { return _hasWarning; }
            set
            {
                if (value == _hasWarning) return;
                _hasWarning = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True when the snapshot reports a communication failure or its Status is -1.
        /// </summary>
        private bool _communicationError = false;
        public bool CommunicationError
        {
            get { return _communicationError; }
            set
            {
                if (value == _communicationError) return;
                _communicationError = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Stays Unknown until the first snapshot arrives, and again whenever the snapshot's type
        /// byte matches no known vendor value.
        /// </summary>
        private CompressorTypes _compressorType = CompressorTypes.Unknown;
        public CompressorTypes CompressorType
        {
            get { return _compressorType; }
            set
            {
                if (value == _compressorType) return;
                _compressorType = value;
                NotifyPropertyChanged();
            }
        }

        private bool _compressorRunning = false;
        public bool CompressorRunning
        {
            get { return _compressorRunning; }
            set
            {
                if (value == _compressorRunning) return;
                _compressorRunning = value;
                NotifyPropertyChanged();
            }
        }

        private bool _compressorHasError = false;
        public bool CompressorHasError
        {
            get { return _compressorHasError; }
            set
            {
                if (value == _compressorHasError) return;
                _compressorHasError = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Raw error code passed straight through from the snapshot, with no decoding here.
        /// </summary>
        private ushort _errorCode = 0x00;
        public ushort ErrorCode
        {
            get { return _errorCode; }
            set
            {
                if (value == _errorCode) return;
                _errorCode = value;
                NotifyPropertyChanged();
            }
        }

        private string _errorString = "";
        public string ErrorString
        {
            get { return _errorString; }
            set
            {
                if (value == _errorString) return;
                _errorString = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Range currently used to judge Pressure; replaced on every update because it depends on
        /// type and running state.
        /// </summary>
        private OperatingRange _pressureOperatingRange = new OperatingRange();
        public OperatingRange PressureOperatingRange
        {
            get { return _pressureOperatingRange; }
            private set
            {
                if (_pressureOperatingRange == value) return;
                _pressureOperatingRange = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Latest pressure reading copied unchanged from the snapshot.
        /// </summary>
        private double _pressure = 0;
        public double Pressure
        {
            get { return _pressure; }
            set
            {
                if (value == _pressure) return;
                _pressure = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set from IsWithinRange; it is never true while PressureError is true.
        /// </summary>
        private bool _pressureWarning = false;
        public bool PressureWarning
        {
            get { return _pressureWarning; }
            set
            {
                if (value == _pressureWarning) return;
                _pressureWarning = value;
                NotifyPropertyChanged();
            }
        }

        private bool _pressureError = false;
        public bool PressureError
        {
            get { return _pressureError; }
            set
            {
                if (value == _pressureError) return;
                _pressureError = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Like pressure, this range switches between the on and off sets depending on
        /// CompressorRunning.
        /// </summary>
        private OperatingRange _secondStageTempOperatingRange = new OperatingRange();
        public OperatingRange SecondStageTempOperatingRange
        {
            get { return _secondStageTempOperatingRange; }
            private set
            {
                if (value == _secondStageTempOperatingRange) return;
                _secondStageTempOperatingRange = value;
                NotifyPropertyChanged();
            }
        }
        private double _secondStageTemp = 0;
        public double SecondStageTemp
        {
            get { return _secondStageTemp; }
            set
            {
                if (value == _secondStageTemp) return;
                _secondStageTemp = value;
                NotifyPropertyChanged();
            }
        }

        private bool _secondStageTempWarning = false;
        public bool SecondStageTempWarning
        {
            get { return _secondStageTempWarning; }
            set
            {
                if (value == _secondStageTempWarning) return;
                _secondStageTempWarning = value;
                NotifyPropertyChanged();
            }
        }

        private bool _secondStageTempError = false;
        public bool SecondStageTempError
        {
            get { return _secondStageTempError; }
            set
            {
                if (value == _secondStageTempError) return;
                _secondStageTempError = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Unlike pressure and second-stage temperature, the helium, water and hours ranges do not
        /// depend on running state.
        /// </summary>
        private OperatingRange _heliumTempOperatingRange = new OperatingRange();
        public OperatingRange HeliumTempOperatingRange
        {
            get { return _heliumTempOperatingRange; }
            private set
            {
                if (value == _heliumTempOperatingRange) return;
                _heliumTempOperatingRange = value;
                NotifyPropertyChanged();
            }
        }
        private double _heliumTemp = 0;
        public double HeliumTemp
        {
            get { return _heliumTemp; }
            set
            {
                if (value == _heliumTemp) return;
                _heliumTemp = value;
                NotifyPropertyChanged();
            }
        }

        private bool _heliumTempWarning = false;
        public bool HeliumTempWarning
        {
            get { return _heliumTempWarning; }
            set
            {
                if (value == _heliumTempWarning) return;
                _heliumTempWarning = value;
                NotifyPropertyChanged();
            }
        }

        private bool _heliumTempError = false;
        public bool HeliumTempError
        {
            get { return _heliumTempError; }
            set
            {
                if (value == _heliumTempError) return;
                _heliumTempError = value;
                NotifyPropertyChanged();
            }
        }

        private OperatingRange _waterInTempOperatingRange = new OperatingRange();
        public OperatingRange WaterInTempOperatingRange
        {
            get { return _waterInTempOperatingRange; }
            private set
            {
                if (value == _waterInTempOperatingRange) return;
                _waterInTempOperatingRange = value;
                NotifyPropertyChanged();
            }
        }
        private double _waterInTemp = 0;
        public double WaterInTemp
        {
            get { return _waterInTemp; }
            set
            {
                if (value == _waterInTemp) return;
                _waterInTemp = value;
                NotifyPropertyChanged();
            }
        }

        private bool _waterInTempWarning = false;
        public bool WaterInTempWarning
        {
            get { return _waterInTempWarning; }
            set
            {
                if (value == _waterInTempWarning) return;
                _waterInTempWarning = value;
                NotifyPropertyChanged();
            }
        }

        private bool _waterInTempError = false;
        public bool WaterInTempError
        {
            get { return _waterInTempError; }
            set
            {
                if (value == _waterInTempError) return;
                _waterInTempError = value;
                NotifyPropertyChanged();
            }
        }

        private OperatingRange _waterOutTempOperatingRange = new OperatingRange();
        public OperatingRange WaterOutTempOperatingRange
        {
            get { return _waterOutTempOperatingRange; }
            private set
            {
                if (value == _waterOutTempOperatingRange) return;
                _waterOutTempOperatingRange = value;
                NotifyPropertyChanged();
            }
        }
        private double _waterOutTemp = 0;
        public double WaterOutTemp
        {
            get { return _waterOutTemp; }
            set
            {
                if (value == _waterOutTemp) return;
                _waterOutTemp = value;
                NotifyPropertyChanged();
            }
        }

        private bool _waterOutTempWarning = false;
        public bool WaterOutTempWarning
        {
            get { return _waterOutTempWarning; }
            set
            {
                if (value == _waterOutTempWarning) return;
                _waterOutTempWarning = value;
                NotifyPropertyChanged();
            }
        }

        private bool _waterOutTempError = false;
        public bool WaterOutTempError
        {
            get { return _waterOutTempError; }
            set
            {
                if (value == _waterOutTempError) return;
                _waterOutTempError = value;
                NotifyPropertyChanged();
            }
        }

        private OperatingRange _hoursOperatingRange = new OperatingRange();
        public OperatingRange HoursOperatingRange
        {
            get { return _hoursOperatingRange; }
            private set
            {
                if (value == _hoursOperatingRange) return;
                _hoursOperatingRange = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Holds hours since the last service, not the raw counter: the snapshot's hours minus
        /// LastCompressorServiceHours, clamped at zero.
        /// </summary>
        private double _hours = 0;
        public double Hours
        {
            get { return _hours; }
            set
            {
                if (value == _hours) return;
                _hours = value;
                NotifyPropertyChanged();
            }
        }

        private bool _hoursWarning = false;
        public bool HoursWarning
        {
            get { return _hoursWarning; }
            set
            {
                if (value == _hoursWarning) return;
                _hoursWarning = value;
                NotifyPropertyChanged();
            }
        }

        private bool _hoursError = false;
        public bool HoursError
        {
            get { return _hoursError; }
            set
            {
                if (value == _hoursError) return;
                _hoursError = value;
                NotifyPropertyChanged();
            }
        }

        // Constructor.
        public CompressorPageModel(ICompressorMonitor compressorMonitor, IOptions<CompressorMonitorSettings> settings, IUserSettingsService userSettingsService, ILogger<CompressorPageModel> logger)
        {
            // Assign references.
            _compressorMonitor = compressorMonitor; 
            // Keeps the shared settings object and listens for its changes so the hours display
            // can react to a new service baseline.
            _userAppSettings = userSettingsService.Settings;
            _userAppSettings.PropertyChanged += UserAppSettings_PropertyChanged;
            _logger = logger;

            // Configure ranges.
            _sumitomoRanges = settings.Value.SumitomoRanges;
            // Both range sets are taken from settings.Value once, so later changes to the options
            // are not picked up.
            _cryomechRtuRanges = settings.Value.CryomechRtuRanges;

            // Wire up events.
            _compressorMonitor.CompressorDataUpdatedUnsafe += MonitorService_CompressorDataUpdatedUnsafe;
        }

        /// <summary>
        /// Only a LastCompressorServiceHours change is handled. It re-raises the change
        /// notification for Hours so bindings re-read it, but the stored _hours is recomputed
        /// against the new baseline only at the next UpdateFromData.
        /// </summary>
        private void UserAppSettings_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_userAppSettings.LastCompressorServiceHours))
            {
                NotifyPropertyChanged(nameof(Hours));
            }
        }

        // Update event handler.
        private void MonitorService_CompressorDataUpdatedUnsafe(object? sender, CompressorStatusSnapshot e)
        {
            // Post queues the update onto the UI thread and returns at once, so all property
            // changes and their notifications happen on the UI thread, in the order the snapshots
            // were posted.
            Dispatcher.UIThread.Post(() =>
            {
                UpdateFromData(e);
            });
        }

        /// <summary>
        /// Returns (warning, error). The error bounds are tested first, so a value outside them
        /// yields (false, true) and never both. Bounds are inclusive: with LowError 10, LowWarning
        /// 20, HighWarning 80 and HighError 90, 5 gives (false, true), 15 gives (true, false), 50
        /// gives (false, false), and 90 gives (true, false).
        /// </summary>
        private (bool, bool) IsWithinRange(double value, OperatingRange range)
        {
            bool warning = false;
            bool error = false;
            // Only a value strictly below LowError or strictly above HighError counts as an error.
            if (value < range.LowError || value > range.HighError)
            {
                error = true;
            }
            else if (value < range.LowWarning || value > range.HighWarning)
            {
                warning = true;
            }
            return (warning, error);
        }

        // Update all values.
        private void UpdateFromData(CompressorStatusSnapshot data)
        {
            // Compressor Status.
            CommunicationError = data.CommunicationError || data.Status == -1;
            // Maps the vendor-specific type byte to the enum; any unmatched byte becomes Unknown
            // rather than failing.
            CompressorType = data.CompressorType switch
            {
                (byte)CryomechVendorSpecificStatusBits.CompressorTypeCryomech => CompressorTypes.Cryomech,
                (byte)SumitomoVendorSpecificStatusBits.CompressorTypeSumitomo => CompressorTypes.Sumitomo,
                (byte)CryomechRtuVendorSpecificStatusBits.CompressorTypeCryomechRtu => CompressorTypes.CryomechRTU,
                _ => CompressorTypes.Unknown
            };
            // Running is decided by exact equality of the whole Status value with one of two
            // codes, not by testing a single bit, so a status of -1 or any other code counts as
            // not running.
            CompressorRunning = data.Status == (byte)StatusBits.CompressorRunning || data.Status == (byte)StatusBits.CompressorRunningAndError;
            // The compressor's own error state is true for the stopped-with-error and
            // running-with-error codes; the latter also makes CompressorRunning true.
            CompressorHasError = data.Status == (byte)StatusBits.CompressorErrorAndStopped || data.Status == (byte)StatusBits.CompressorRunningAndError;
            // ErrorCode is copied for display only; it plays no part in HasError, which uses
            // CompressorHasError instead.
            ErrorCode = data.ErrorCode;
            

            // Get ranges.
            CompressorRanges rangesToUse = new CompressorRanges();
            // These fresh instances remain in use when the type is Cryomech or Unknown, because
            // neither branch below assigns them in that case.
            OperatingRange pressureRangeToUse = new OperatingRange();
            OperatingRange secondStageTempRangeToUse = new OperatingRange();
            // CompressorType and CompressorRunning were assigned above, so this selection reads
            // the values from the current snapshot.
            if (CompressorType == CompressorTypes.Sumitomo)
            {
                rangesToUse = _sumitomoRanges;
                if (CompressorRunning)
                {
                    pressureRangeToUse = _sumitomoRanges.CompressorOnRanges.PressureOperatingRange;
                    secondStageTempRangeToUse = _sumitomoRanges.CompressorOnRanges.SecondStageTempOperatingRange;
                }
                else
                {
                    pressureRangeToUse = _sumitomoRanges.CompressorOffRanges.PressureOperatingRange;
                    secondStageTempRangeToUse = _sumitomoRanges.CompressorOffRanges.SecondStageTempOperatingRange;
                }
            }
            else if (CompressorType == CompressorTypes.CryomechRTU) 
            {
                rangesToUse = _cryomechRtuRanges;
                if (CompressorRunning)
                {
                    pressureRangeToUse = _cryomechRtuRanges.CompressorOnRanges.PressureOperatingRange;
                    secondStageTempRangeToUse = _cryomechRtuRanges.CompressorOnRanges.SecondStageTempOperatingRange;
                }
                else
                {
                    pressureRangeToUse = _cryomechRtuRanges.CompressorOffRanges.PressureOperatingRange;
                    secondStageTempRangeToUse = _cryomechRtuRanges.CompressorOffRanges.SecondStageTempOperatingRange;
                }
            }

            // Pressure.
            PressureOperatingRange = pressureRangeToUse;
            // The range is assigned before the value and flags, so a view bound to all three sees
            // the new range by the time the flags change.
            Pressure = data.Pressure;
            // Item1 is the warning flag and Item2 the error flag; the same tuple variable is
            // reused for each reading below.
            var errors = IsWithinRange(data.Pressure, pressureRangeToUse);
            PressureWarning = errors.Item1;
            PressureError = errors.Item2;

            // Second stage temp.
            SecondStageTempOperatingRange = secondStageTempRangeToUse;
            SecondStageTemp = data.SecondStageTemp;
            errors = IsWithinRange(data.SecondStageTemp, secondStageTempRangeToUse);
            SecondStageTempWarning = errors.Item1;
            SecondStageTempError = errors.Item2;

            // Helium temp.
            HeliumTempOperatingRange = rangesToUse.HeliumTempOperatingRange;
            // The range comes from rangesToUse, which is the type-specific set or the fresh
            // default set chosen above.
            HeliumTemp = data.HeliumTemp;
            errors = IsWithinRange(data.HeliumTemp, rangesToUse.HeliumTempOperatingRange);
            HeliumTempWarning = errors.Item1;
            HeliumTempError = errors.Item2;

            // Water in temp.
            WaterInTempOperatingRange = rangesToUse.WaterInTempOperatingRange;
            WaterInTemp = data.WaterInTemp;
            errors = IsWithinRange(data.WaterInTemp, rangesToUse.WaterInTempOperatingRange);
            WaterInTempWarning = errors.Item1;
            WaterInTempError = errors.Item2;

            // Water out temp.
            WaterOutTempOperatingRange = rangesToUse.WaterOutTempOperatingRange;
            WaterOutTemp = data.WaterOutTemp;
            errors = IsWithinRange(data.WaterOutTemp, rangesToUse.WaterOutTempOperatingRange);
            WaterOutTempWarning = errors.Item1;
            WaterOutTempError = errors.Item2;

            // Hours.
            HoursOperatingRange = rangesToUse.HoursOperatingRange;
            // Subtracts the service baseline and clamps negative results. With a raw 12000 and a
            // baseline of 11500, Hours becomes 500; with a baseline of 13000 the difference is
            // -1000, so Hours is 0.
            if (data.Hours - _userAppSettings.LastCompressorServiceHours < 0)
            {
                Hours = 0;
            }
            else
            {
                Hours = data.Hours - _userAppSettings.LastCompressorServiceHours;
            }            
            // The thresholds are applied to the derived hours since service, not to the raw
            // counter from the snapshot.
            errors = IsWithinRange(Hours, rangesToUse.HoursOperatingRange);
            HoursWarning = errors.Item1;
            HoursError = errors.Item2;
                        
            // Error text.
            ErrorString = data.ErrorString;

            // Error/warning.
            HasError = CommunicationError || CompressorHasError || PressureError || SecondStageTempError || HeliumTempError || WaterInTempError || WaterOutTempError || HoursError;
            // An error suppresses the warning summary, so the page shows only the more severe
            // state; the early return skips the warning computation.
            if (HasError)
            {
                HasWarning = false;                
                return;
            }
            else
            {
                // Reached only with no error of any kind, so this combines the per-reading warning
                // flags alone; communication and compressor status have no warning level.
                HasWarning = PressureWarning || SecondStageTempWarning || HeliumTempWarning || WaterInTempWarning || WaterOutTempWarning || HoursWarning;
            }                
        }
    }
}
