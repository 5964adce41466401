/*
 * Mirrors warning and error state from the compressor and logs page models into four
 * change-notifying flags on the main window model. The constructor subscribes to each child
 * model's PropertyChanged and copies its current state right away, so the flags are correct before
 * any event fires. Any property change on a child re-reads both of that child's flags, and the
 * setters' equality check stops unchanged values from raising notifications.
 */
using System.ComponentModel;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Logs;

namespace BRIRIREX.HealthMonitor
{
    public class MainWindowModel : ModelBase
    {
        private CompressorPageModel _compressorModel;
        private LogsPageModel _logsModel;
        private bool _compressorIsCritical = false;
        private bool _compressorIsCaution = false;
        private bool _logsIsCritical = false;
        private bool _logsIsCaution = false;

        public bool CompressorIsCritical
        {
            get => _compressorIsCritical;
            set
            {
                if (value == _compressorIsCritical)
                    return;

                _compressorIsCritical = value;
                NotifyPropertyChanged();
            }
        }

        public bool CompressorIsCaution
        {
            get => _compressorIsCaution;
            set
            {
                if (value == _compressorIsCaution)
                    return;

                _compressorIsCaution = value;
                NotifyPropertyChanged();
            }
        }

        public bool LogsIsCritical
        {
            get => _logsIsCritical;
            set
            {
                if (value == _logsIsCritical)
                    return;

                _logsIsCritical = value;
                NotifyPropertyChanged();
            }
        }

        public bool LogsIsCaution
        {
            get => _logsIsCaution;
            set
            {
                if (value == _logsIsCaution)
                    return;

                _logsIsCaution = value;
                NotifyPropertyChanged();
            }
        }

        public MainWindowModel(CompressorPageModel compressorModel,
                               LogsPageModel logsModel)
        {
            _compressorModel = compressorModel;
            // A null argument throws NullReferenceException here, when the handler is attached.
            _compressorModel.PropertyChanged += CompressorModel_PropertyChanged;
            // Without this initial copy, the flags would stay false until the compressor model
            // next raised PropertyChanged.
            RefreshPropertiesFromCompressorModel();
            
            _logsModel = logsModel;
            _logsModel.PropertyChanged += LogsModel_PropertyChanged;
            RefreshPropertiesFromLogsModel();
        }

        /// <summary>
        /// e.PropertyName is ignored, so changes to unrelated properties also trigger a refresh.
        /// </summary>
        private void CompressorModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshPropertiesFromCompressorModel();
        }

        private void RefreshPropertiesFromCompressorModel()
        {
            // Caution is assigned before critical, so a listener reacting to the caution change
            // may still read the previous critical value.
            CompressorIsCaution = _compressorModel.HasWarning;
            CompressorIsCritical = _compressorModel.HasError;
        }
        
        private void LogsModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshPropertiesFromLogsModel();
        }

        private void RefreshPropertiesFromLogsModel()
        {
            // The logs model's HasCaution and HasCriticalError feed the same caution/critical pair
            // used for the compressor.
            LogsIsCaution = _logsModel.HasCaution;
            LogsIsCritical = _logsModel.HasCriticalError;
        }
    }

}
