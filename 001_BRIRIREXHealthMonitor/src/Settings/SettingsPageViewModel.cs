/*
 * Turns SettingsPageModel state into display values and sends user choices back to it. Each model
 * change re-reads every field through UpdateFromModel. The setters of SelectedTheme and
 * CryomechTemperatureUnits push a changed value to the model, and because the model ignores equal
 * values this round trip ends after one pass. Service hours are edited in a separate field and
 * reach the model only when UpdateNewServiceHours is called. Without a model, as in
 * DesignInstance, setters change only local state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Core;

namespace BRIRIREX.HealthMonitor.Settings;

/// <summary>
/// Pairs a unit with the label a picker shows.
/// </summary>
public record TemperatureUnitOption(TemperatureUnits Value, string DisplayText);

public class SettingsPageViewModel : ViewModelBase
{
    private readonly SettingsPageModel? _model;

    private string _versionText = string.Empty;
    public string VersionText
    {
        get => _versionText;
        set => SetProperty(ref _versionText, value);
    }

    private string _versionMetaData = string.Empty;
    public string VersionMetaData
    {
        get => _versionMetaData;
        set => SetProperty(ref _versionMetaData, value);
    }

    private ThemeOption _selectedTheme = ThemeOption.System;

    public ThemeOption SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            if (!SetProperty(ref _selectedTheme, value)) 
                return;
            if (_model is null)
                return;
            _model.Theme = value;
        }
    }

    /// <summary>
    /// Builds a new collection on every read.
    /// </summary>
    public ObservableCollection<ThemeOption> ThemeOptions { get => new( [ThemeOption.System, ThemeOption.Light, ThemeOption.Dark ] ); }

    private string _lastCompressorServiceText = string.Empty;
    public string LastCompressorServiceText
    {
        get => _lastCompressorServiceText;
        set => SetProperty(ref _lastCompressorServiceText, value);
    }

    private double _newCompressorServiceHours;
    public double? NewCompressorServiceHours
    {
        get => _newCompressorServiceHours;
        // A cleared entry (null) is stored as 0.
        set => SetProperty(ref _newCompressorServiceHours, value ?? 0);
    }

    private string _compressorCurrentHoursText = string.Empty;
    public string CompressorCurrentHoursText
    {
        get => _compressorCurrentHoursText;
        set => SetProperty(ref _compressorCurrentHoursText, value);
    }

    private static TemperatureUnitOption CelsiusOption { get; } = new(TemperatureUnits.Celsius, "Celsius (°C)");
    private static TemperatureUnitOption FahrenheitOption { get; } = new(TemperatureUnits.Fahrenheit, "Fahrenheit (°F)");

    /// <summary>
    /// The two units in display order; UpdateFromModel picks from this array with First, which
    /// throws if the model's unit matches neither entry.
    /// </summary>
    public TemperatureUnitOption[] TemperatureUnitOptions { get; } = [CelsiusOption, FahrenheitOption];

    private bool _showCryomechTemperatureUnits;
    public bool ShowCryomechTemperatureUnits
    {
        get => _showCryomechTemperatureUnits;
        set => SetProperty(ref _showCryomechTemperatureUnits, value);
    }

    private TemperatureUnitOption _cryomechTemperatureUnits = FahrenheitOption;
    public TemperatureUnitOption CryomechTemperatureUnits
    {
        get => _cryomechTemperatureUnits;
        set
        {
            if (!SetProperty(ref _cryomechTemperatureUnits, value))
                return;
            if (_model is not null)
                _model.CryomechTemperatureUnits = value.Value;
        }
    }

    public SettingsPageViewModel()
    {
    }

    public SettingsPageViewModel(SettingsPageModel model)
    {
        _model = model;
        _model.PropertyChanged += Model_PropertyChanged;

        UpdateFromModel(model);
    }

    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Passing the property name lets UpdateFromModel tell a compressor update from a change of
        // the saved service hours.
        if (_model is not null)
            UpdateFromModel(_model, e.PropertyName);
    }

    private void UpdateFromModel(SettingsPageModel model, string? changedProperty = null)
    {
        VersionText = model.Version;
        // The prefix is always added, so empty metadata still shows "Meta Data: ".
        VersionMetaData = "Meta Data: " + model.VersionMetaData;
        // When the model is the source, this writes the same value back to the model, which
        // returns without saving.
        SelectedTheme = model.Theme;
        LastCompressorServiceText = $"{model.LastCompressorServiceHours:F1} hrs";
        // Only the first fill and a change of the saved hours reset this field, so an edit in
        // progress survives compressor hour updates.
        if (changedProperty is null or nameof(SettingsPageModel.LastCompressorServiceHours))
            NewCompressorServiceHours = model.LastCompressorServiceHours;
        CompressorCurrentHoursText = $"{model.CompressorHours:F1} hrs";
        // The unit picker is shown only for a Cryomech RTU compressor.
        ShowCryomechTemperatureUnits = model.CompressorType == CompressorTypes.CryomechRTU;
        CryomechTemperatureUnits = TemperatureUnitOptions.First(o => o.Value == model.CryomechTemperatureUnits);
    }

    public static SettingsPageViewModel DesignInstance { get; } = new()
    {
        VersionText = "Version 1.0.0 (Preview 11)",
        VersionMetaData = "Meta Data: dc124a1d9d5bfc394a99dae64bf4ebbe9f307425",
        LastCompressorServiceText = "4000.0 hrs",
        NewCompressorServiceHours = 4_000,
        CompressorCurrentHoursText = "5126.3 hrs",
        ShowCryomechTemperatureUnits = true,
        CryomechTemperatureUnits = FahrenheitOption
    };

    /// <summary>
    /// Only fills the edit field with the current compressor hours; nothing is saved until
    /// UpdateNewServiceHours runs.
    /// </summary>
    public void UpdateLastServiceHoursToNow()
    {
        if (_model is not null)
            NewCompressorServiceHours = _model.CompressorHours;
    }

    /// <summary>
    /// The model saves the value, and its change notification comes back here under the
    /// LastCompressorServiceHours name, which updates the shown text and resets the edit field to
    /// the saved value; entering 4200 and calling this shows "4200.0 hrs".
    /// </summary>
    public void UpdateNewServiceHours()
    {
        if (_model is not null)
        {
            if (NewCompressorServiceHours.HasValue)
                _model.LastCompressorServiceHours = NewCompressorServiceHours.Value;
        }
    }
}
