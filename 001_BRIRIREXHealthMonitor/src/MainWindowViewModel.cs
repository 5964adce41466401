/*
 * Turns the main model's caution and critical flags for the compressor and the logs into badge
 * properties for the main window to bind to. The public constructor subscribes to the model's
 * PropertyChanged and copies the flags at once, so the badges are correct before the first change
 * event. Every change of any model property recomputes all six badge properties from the model.
 * The design instance has no model, so its badges all stay false.
 */
using System.ComponentModel;
using BRIRIREX.HealthMonitor.Core;

namespace BRIRIREX.HealthMonitor
{
   public class MainWindowViewModel : ViewModelBase
   {
      /// <summary>
      /// Null only in the design instance; RefreshPropertiesFromModel skips its work in that case.
      /// </summary>
      private MainWindowModel? _mainModel;

      private bool _showCompressorInfoBadge;
      private bool _compressorInfoBadgeIsCaution;
      private bool _compressorInfoBadgeIsCritical;

      private bool _showLogsInfoBadge;
      private bool _logsInfoBadgeIsCritical;
      private bool _logsInfoBadgeIsCaution;

      public bool ShowCompressorInfoBadge
      {
         get => _showCompressorInfoBadge;
         set => SetProperty(ref _showCompressorInfoBadge, value);
      }

      public bool CompressorInfoBadgeIsCaution
      {
         get => _compressorInfoBadgeIsCaution;
         set => SetProperty(ref _compressorInfoBadgeIsCaution, value);
      }
      public bool CompressorInfoBadgeIsCritical
      {
         get => _compressorInfoBadgeIsCritical;
         set => SetProperty(ref _compressorInfoBadgeIsCritical, value);
      }

      public bool ShowLogsInfoBadge
      {
         get => _showLogsInfoBadge;
         set => SetProperty(ref _showLogsInfoBadge, value);
      }
      public bool LogsInfoBadgeIsCritical
      {
         get => _logsInfoBadgeIsCritical;
         set => SetProperty(ref _logsInfoBadgeIsCritical, value);
      }
      public bool LogsInfoBadgeIsCaution
      {
         get => _logsInfoBadgeIsCaution;
         set => SetProperty(ref _logsInfoBadgeIsCaution, value);
      }

      /// <summary>
      /// Built with the private constructor, so no model is attached and every badge property keeps
      /// its default false.
      /// </summary>
      public static MainWindowViewModel DesignInstance { get; } = new MainWindowViewModel();

      /// <summary>
      /// The dependency-injection container can use only this public constructor, since the
      /// parameterless one is private.
      /// </summary>
      public MainWindowViewModel(MainWindowModel mainModel)
      {
         _mainModel = mainModel;
         _mainModel.PropertyChanged += MainModel_PropertyChanged;
         RefreshPropertiesFromModel();
      }
      private MainWindowViewModel() { }

      /// <summary>
      /// Ignores the property name and refreshes everything, so a new model flag needs only a line
      /// in RefreshPropertiesFromModel.
      /// </summary>
      private void MainModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
      {
         RefreshPropertiesFromModel();
      }

      private void RefreshPropertiesFromModel()
      {
         if (_mainModel != null)
         {
            // The badge is shown when either level is set; the two level flags are then copied as
            // they are.
            ShowCompressorInfoBadge = _mainModel.CompressorIsCaution || _mainModel.CompressorIsCritical;
            CompressorInfoBadgeIsCaution = _mainModel.CompressorIsCaution;
            CompressorInfoBadgeIsCritical = _mainModel.CompressorIsCritical;
            
            ShowLogsInfoBadge = _mainModel.LogsIsCaution || _mainModel.LogsIsCritical;
            // For logs, critical outranks caution: with both model flags true, Show is true,
            // Caution false and Critical true.
            LogsInfoBadgeIsCaution = _mainModel.LogsIsCaution && !_mainModel.LogsIsCritical;
            LogsInfoBadgeIsCritical = _mainModel.LogsIsCritical;
         }
      }
   }
}
