/*
 * Exposes a compressor's status and six gauge readings as bindable properties for a page:
 * pressure, second-stage temperature, helium temperature, water-in and water-out temperature, and
 * hours. When built with a CompressorPageModel, it subscribes to that model's PropertyChanged
 * event. On every notification, and once at construction, it copies the whole model into its
 * properties through UpdateUiFromModel, which sets the status fields first and then the gauges.
 * Each gauge has a CircularGaugeViewModel, whose Range and NeedleValue are overwritten in place,
 * plus primary and secondary texts and warning and error flags. The parameterless constructor
 * leaves the model unset, so the field initializers' sample values stay in place.
 */
using Microsoft.Extensions.Logging;
using BRIRIREX.HealthMonitor.Core;
using System.ComponentModel;
namespace BRIRIREX.HealthMonitor.Compressor;
public class CompressorPageViewModel : ViewModelBase
{
    private readonly ILogger<CompressorPageViewModel> _logger;
    private CompressorPageModel _model;
    /// <summary>
    /// Built once with the parameterless constructor, so it has no model or logger and shows only
    /// the sample values from the field initializers plus the status set in that constructor.
    /// </summary>
    public static CompressorPageViewModel DesignInstance { get; } = new();
    private bool _communicationError = false;
    public bool CommunicationError { get { return _communicationError; } set { SetProperty(ref _communicationError, value); } }
    private string _compressorType = string.Empty;
    public string CompressorType { get { return _compressorType; } set { SetProperty(ref _compressorType, value); } }
    private string _compressorStatus = string.Empty;
    public string CompressorStatus { get { return _compressorStatus; } set { SetProperty(ref _compressorStatus, value); } }
    private bool _hasError = false;
    public bool HasError { get { return _hasError; } set { SetProperty(ref _hasError, value); } }
    private string _errorCodeString = string.Empty;
    public string ErrorCodeString { get { return _errorCodeString; } set { SetProperty(ref _errorCodeString, value); } }
    private string _errorString = string.Empty;
    public string ErrorString { get { return _errorString; } set { SetProperty(ref _errorString, value); } }
    // Pressure
    private CircularGaugeViewModel _pressureGaugeViewModel = new CircularGaugeViewModel() { Range = new CircularGaugeRange(210, 215, 215, 230, 230, 235), NeedleValue = 220 };
    public CircularGaugeViewModel PressureGaugeViewModel { get { return _pressureGaugeViewModel; } set { SetProperty(ref _pressureGaugeViewModel, value); } }
    /// <summary>
    /// Sample text only. At runtime UpdateGauges replaces it with model.Pressure formatted as F1,
    /// while PressureSecondaryText keeps "(PSIG)" because nothing reassigns it.
    /// </summary>
    private string _pressurePrimaryText = "220";
    public string PressurePrimaryText { get { return _pressurePrimaryText; } set { SetProperty(ref _pressurePrimaryText, value); } }
    private string _pressureSecondaryText = "(PSIG)";
    public string PressureSecondaryText { get { return _pressureSecondaryText; } set { SetProperty(ref _pressureSecondaryText, value); } }
    private bool _pressureWarning = false;
    public bool PressureWarning { get { return _pressureWarning; } set { SetProperty(ref _pressureWarning, value); } }  
    private bool _pressureError = false;
    public bool PressureError { get { return _pressureError; } set { SetProperty(ref _pressureError, value); } }
    // Second Stage Temp
    private CircularGaugeViewModel _secondStageTempGaugeViewModel = new CircularGaugeViewModel() { Range = new CircularGaugeRange(0, 0, 0, 10, 10, 12), NeedleValue = 4 };
    public CircularGaugeViewModel SecondStageTempGaugeViewModel { get { return _secondStageTempGaugeViewModel; } set { SetProperty(ref _secondStageTempGaugeViewModel, value); } }
    /// <summary>
    /// Sample texts are replaced at runtime: the primary text shows the kelvin reading and the
    /// secondary text shows it converted to Celsius.
    /// </summary>
    private string _secondStageTempPrimaryText = "4° K";
    public string SecondStageTempPrimaryText { get { return _secondStageTempPrimaryText; } set { SetProperty(ref _secondStageTempPrimaryText, value); } }
    private string _secondStageTempSecondaryText = "277.15° C";
    public string SecondStageTempSecondaryText { get { return _secondStageTempSecondaryText; } set { SetProperty(ref _secondStageTempSecondaryText, value); } }
    private bool _secondStageTempWarning = false;
    public bool SecondStageTempWarning { get { return _secondStageTempWarning; } set { SetProperty(ref _secondStageTempWarning, value); } }
    private bool _secondStageTempError = false;
    public bool SecondStageTempError { get { return _secondStageTempError; } set { SetProperty(ref _secondStageTempError, value); } }
    // Helium Temp
    private CircularGaugeViewModel _heliumTempGaugeViewModel = new CircularGaugeViewModel() { Range = new CircularGaugeRange(0, 0, 0, (93 + 273.15), (93 + 273.15), 400), NeedleValue = (76 + 273.15) };
    public CircularGaugeViewModel HeliumTempGaugeViewModel { get { return _heliumTempGaugeViewModel; } set { SetProperty(ref _heliumTempGaugeViewModel, value); } }
    /// <summary>
    /// The cast truncates 76 + 273.15 = 349.15 to 349, giving the sample text "349° K".
    /// </summary>
    private string _heliumTempPrimaryText = $"{(int)(76 + 273.15)}° K";
    public string HeliumTempPrimaryText { get { return _heliumTempPrimaryText; } set { SetProperty(ref _heliumTempPrimaryText, value); } }
    private string _heliumTempSecondaryText = $"76° C";
    public string HeliumTempSecondaryText { get { return _heliumTempSecondaryText; } set { SetProperty(ref _heliumTempSecondaryText, value); } }
    private bool _heliumTempWarning = false;
    public bool HeliumTempWarning { get { return _heliumTempWarning; } set { SetProperty(ref _heliumTempWarning, value); } }
    private bool _heliumTempError = false;
    public bool HeliumTempError { get { return _heliumTempError; } set { SetProperty(ref _heliumTempError, value); } }
    // Water Temp In
    private CircularGaugeViewModel _waterInTempGaugeViewModel = new CircularGaugeViewModel() { Range = new CircularGaugeRange(0, 5, 10, 25, 35, 40), NeedleValue = 15 };
    public CircularGaugeViewModel WaterInTempGaugeViewModel { get { return _waterInTempGaugeViewModel; } set { SetProperty(ref _waterInTempGaugeViewModel, value); } }
    /// <summary>
    /// Sample water texts pair Celsius with Fahrenheit, e.g. 15 °C with 59 °F and 35 °C with 95 °F;
    /// UpdateGauges keeps the same pairing with one decimal.
    /// </summary>
    private string _waterInTempPrimaryText = "15° C";
    public string WaterInTempPrimaryText { get { return _waterInTempPrimaryText; } set { SetProperty(ref _waterInTempPrimaryText, value); } }
    private string _waterInTempSecondaryText = "59° F";
    public string WaterInTempSecondaryText { get { return _waterInTempSecondaryText; } set { SetProperty(ref _waterInTempSecondaryText, value); } }
    private bool _waterInTempWarning = false;
    public bool WaterInTempWarning { get { return _waterInTempWarning; } set { SetProperty(ref _waterInTempWarning, value); } }
    private bool _waterInTempError = false;
    public bool WaterInTempError { get { return _waterInTempError; } set { SetProperty(ref _waterInTempError, value); } }
    // Water Temp Out
    private CircularGaugeViewModel _waterOutTempGaugeViewModel = new CircularGaugeViewModel() { Range = new CircularGaugeRange(0, 0, 0, 45, 45, 60), NeedleValue = 35 };
    public CircularGaugeViewModel WaterOutTempGaugeViewModel { get { return _waterOutTempGaugeViewModel; } set { SetProperty(ref _waterOutTempGaugeViewModel, value); } }
    private string _waterOutTempPrimaryText = "35° C";
    public string WaterOutTempPrimaryText { get { return _waterOutTempPrimaryText; } set { SetProperty(ref _waterOutTempPrimaryText, value); } }
    private string _waterOutTempSecondaryText = "95° F";
    public string WaterOutTempSecondaryText { get { return _waterOutTempSecondaryText; } set { SetProperty(ref _waterOutTempSecondaryText, value); } }
    private bool _waterOutTempWarning = false;
    public bool WaterOutTempWarning { get { return _waterOutTempWarning; } set { SetProperty(ref _waterOutTempWarning, value); } }
    private bool _waterOutTempError = false;
    public bool WaterOutTempError { get { return _waterOutTempError; } set { SetProperty(ref _waterOutTempError, value); } }
    // Hours
    private CircularGaugeViewModel _hoursGaugeViewModel = new CircularGaugeViewModel() { Range = new CircularGaugeRange(0, 0, 0, 20000, 30000, 35000), NeedleValue = 19231 };
    public CircularGaugeViewModel HoursGaugeViewModel { get { return _hoursGaugeViewModel; } set { SetProperty(ref _hoursGaugeViewModel, value); } }
    /// <summary>
    /// The sample uses a thousands separator, but UpdateGauges formats hours as F1 without
    /// grouping, e.g. 19231 becomes "19231.0". HoursSecondaryText is never reassigned, so it stays
    /// "(hours)".
    /// </summary>
    private string _hoursPrimaryText = "19,231";
    public string HoursPrimaryText { get { return _hoursPrimaryText; } set { SetProperty(ref _hoursPrimaryText, value); } }
    private string _hoursSecondaryText = "(hours)";
    public string HoursSecondaryText { get { return _hoursSecondaryText; } set { SetProperty(ref _hoursSecondaryText, value); } }
    private bool _hoursWarning = false;
    public bool HoursWarning { get { return _hoursWarning; } set { SetProperty(ref _hoursWarning, value); } }
    private bool _hoursError = false;
    public bool HoursError { get { return _hoursError; } set { SetProperty(ref _hoursError, value); } }
    
    /// <summary>
    /// Leaves _model and _logger unset and never subscribes to anything, so the values set here and
    /// in the field initializers are all that this instance ever shows.
    /// </summary>
    public CompressorPageViewModel()
    {
        // Sample status: the type shows "Cryomech RTU", the state shows "(Running)", there is no
        // error, the communication error is set, and the error code text is "0x0000".
        UpdateCompressorStatus(CompressorTypes.CryomechRTU, true, false, true, 0, "");
    }

    /// <summary>
    /// Subscribes to the model and then runs one full refresh, so the properties reflect the
    /// model's state at construction instead of the initializer samples. Later changes arrive
    /// through Model_PropertyChanged.
    /// </summary>
    public CompressorPageViewModel(CompressorPageModel model, ILogger<CompressorPageViewModel> logger)
    {
        _logger = logger;

        _model = model;
        _model.PropertyChanged += Model_PropertyChanged;
        UpdateUiFromModel(_model);
    }

    /// <summary>
    /// Ignores e.PropertyName, so any change to the model triggers a full refresh of the status and
    /// of all six gauges. Notifications whose sender is not a CompressorPageModel are dropped, and
    /// the values are read from the sender rather than from _model.
    /// </summary>
    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is CompressorPageModel model) {

            UpdateUiFromModel(model);
        }
    }

    /// <summary>
    /// Turns raw status into display strings. Enum values outside the three listed cases give
    /// "Unknown", and the running flag becomes "(Running)" or "(Stopped)". The error code becomes
    /// four-digit upper-case hex, e.g. 26 gives "0x001A" and 0 gives "0x0000". The error string and
    /// both flags are copied as given.
    /// </summary>
    private void UpdateCompressorStatus(CompressorTypes compressorType, bool running, bool hasError, bool communicationError, ushort errorCode, string errorString)
    {
        CompressorType = compressorType switch {
            CompressorTypes.Cryomech => "Cryomech",
            CompressorTypes.Sumitomo => "Sumitomo",
            CompressorTypes.CryomechRTU => "Cryomech RTU",
            _ => "Unknown"
        };
        CompressorStatus = running ? "(Running)" : "(Stopped)";
        HasError = hasError;
        ErrorCodeString = $"0x{errorCode:X4}";
        ErrorString = errorString;
        CommunicationError = communicationError;
    }
    /// <summary>
    /// For each gauge, builds a new Range from the model's operating range and writes NeedleValue
    /// into the existing CircularGaugeViewModel. Because the gauge property setters are never
    /// called, those properties keep the same instance. Then it sets the texts and copies the
    /// model's warning and error flags unchanged.
    /// </summary>
    private void UpdateGauges(CompressorPageModel model)
    {
        // Pressure
        PressureGaugeViewModel.Range = CircularGaugeRange.FromOperatingRange(model.PressureOperatingRange);
        PressureGaugeViewModel.NeedleValue = model.Pressure;
        // F1 gives one decimal place and uses the current culture's decimal separator, e.g. 220
        // becomes "220.0". No unit is appended because PressureSecondaryText carries it.
        PressurePrimaryText = model.Pressure.ToString("F1");
        PressureWarning = model.PressureWarning;
        PressureError = model.PressureError;

        // Second Stage Temp
        SecondStageTempGaugeViewModel.Range = CircularGaugeRange.FromOperatingRange(model.SecondStageTempOperatingRange);
        SecondStageTempGaugeViewModel.NeedleValue = model.SecondStageTemp;
        // The second-stage value is treated as kelvin: the needle and primary text use it
        // directly, and the secondary text converts it to Celsius.
        SecondStageTempPrimaryText = $"{model.SecondStageTemp:F1}° K";
        SecondStageTempSecondaryText = $"{TemperatureConvert.KelvinToCelsius(model.SecondStageTemp):F1}° C";
        SecondStageTempWarning = model.SecondStageTempWarning;
        SecondStageTempError = model.SecondStageTempError;

        // Helium Temp
        HeliumTempGaugeViewModel.Range = CircularGaugeRange.FromOperatingRange(model.HeliumTempOperatingRange);
        // The helium needle and primary text use model.HeliumTemp as Celsius, and the secondary
        // text converts it to kelvin.
        HeliumTempGaugeViewModel.NeedleValue = model.HeliumTemp;
        HeliumTempPrimaryText = $"{model.HeliumTemp:F1}° C";
        HeliumTempSecondaryText = $"{TemperatureConvert.CelsiusToKelvin(model.HeliumTemp):F1}° K";
        HeliumTempWarning = model.HeliumTempWarning;
        HeliumTempError = model.HeliumTempError;

        // Water Temp In
        WaterInTempGaugeViewModel.Range = CircularGaugeRange.FromOperatingRange(model.WaterInTempOperatingRange);
        WaterInTempGaugeViewModel.NeedleValue = model.WaterInTemp;
        WaterInTempPrimaryText = $"{model.WaterInTemp:F1}° C";
        // Both water gauges show Celsius first, with a Fahrenheit conversion as the secondary
        // text.
        WaterInTempSecondaryText = $"{TemperatureConvert.CelsiusToFahrenheit(model.WaterInTemp):F1}° F";
        WaterInTempWarning = model.WaterInTempWarning;
        WaterInTempError = model.WaterInTempError;

        // Water Temp Out
        WaterOutTempGaugeViewModel.Range = CircularGaugeRange.FromOperatingRange(model.WaterOutTempOperatingRange);
        WaterOutTempGaugeViewModel.NeedleValue = model.WaterOutTemp;
        WaterOutTempPrimaryText = $"{model.WaterOutTemp:F1}° C";
        WaterOutTempSecondaryText = $"{TemperatureConvert.CelsiusToFahrenheit(model.WaterOutTemp):F1}° F";
        WaterOutTempWarning = model.WaterOutTempWarning;
        WaterOutTempError = model.WaterOutTempError;

        // Hours
        HoursGaugeViewModel.Range = CircularGaugeRange.FromOperatingRange(model.HoursOperatingRange);
        // Hours is the only gauge that sets no secondary text here.
        HoursGaugeViewModel.NeedleValue = model.Hours;
        HoursPrimaryText = $"{model.Hours:F1}";
        HoursWarning = model.HoursWarning;
        HoursError = model.HoursError;
    }

    /// <summary>
    /// Sets the status before the gauges, and both steps read the same model argument; on the event
    /// path that argument is the event sender.
    /// </summary>
    private void UpdateUiFromModel(CompressorPageModel model)
    {
        UpdateCompressorStatus(model.CompressorType, model.CompressorRunning, model.CompressorHasError, model.CommunicationError, model.ErrorCode, model.ErrorString);
        UpdateGauges(model);
    }
}
