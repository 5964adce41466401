/*
 * Holds the settings page state and keeps it in step with the stored user settings and the
 * compressor monitor. The constructor reads the app version, the stored theme and service hours.
 * It also subscribes to changes on the settings object and to compressor data updates. Theme,
 * service hours and temperature units are written into the shared UserAppSettings and saved with
 * SaveDeferred. Compressor hours and type come only from monitor updates and are never stored.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using Microsoft.Extensions.Logging;
using BRIRIREX.HealthMonitor.Compressor;
using BRIRIREX.HealthMonitor.Core;

namespace BRIRIREX.HealthMonitor.Settings;

public class SettingsPageModel : ModelBase
{
    private readonly IUserSettingsService _userSettingsService;
    private readonly UserAppSettings _userAppSettings;
    private readonly ICompressorMonitor _compressorMonitor;
    private readonly ILogger<SettingsPageModel> _logger;

    /// <summary>
    /// Null when there is no current application or its first style is not a FluentAvaloniaTheme;
    /// the Theme setter then only sets the requested variant.
    /// </summary>
    private readonly FluentAvaloniaTheme? _faTheme;

    private string _version;
    public string Version
    {
        get => _version;
        set
        {
            if (_version == value)
                return;
            _version = value;
            NotifyPropertyChanged();
        }
    }

    private string _versionMetaData;
    public string VersionMetaData
    {
        get => _versionMetaData;
        set
        {
            if (_versionMetaData == value)
                return;
            _versionMetaData = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Starts as System, the variant the App starts with, so a stored Light or Dark is applied.
    /// </summary>
    private ThemeOption _themeOption = ThemeOption.System;
    public ThemeOption Theme
    {
        get => _themeOption;
        set
        {
            if (value == _themeOption)
                return;
            // The new value is stored before the switch because writing _userAppSettings.Theme
            // raises a settings change that reaches UpdateTheme and sets Theme again; that inner
            // call finds the value equal and returns, so there is no recursion and no second save.
            _themeOption = value;
            switch (_themeOption)
            {
                case ThemeOption.System:
                    Application.Current!.RequestedThemeVariant = ThemeVariant.Default;
                    if (_faTheme is not null)
                        _faTheme.PreferSystemTheme = true;
                    _userAppSettings.Theme = ThemeOption.System.ToString();
                    break;
                case ThemeOption.Light:
                    Application.Current!.RequestedThemeVariant = ThemeVariant.Light;
                    if (_faTheme is not null)
                        _faTheme.PreferSystemTheme = false;
                    _userAppSettings.Theme = ThemeOption.Light.ToString();
                    break;
                case ThemeOption.Dark:
                    Application.Current!.RequestedThemeVariant = ThemeVariant.Dark;
                    if (_faTheme is not null)
                        _faTheme.PreferSystemTheme = false;
                    _userAppSettings.Theme = ThemeOption.Dark.ToString();
                    break;
            }
            // The JSON is taken from the settings at this point, after the new theme name has been
            // written into them.
            _userSettingsService.SaveDeferred();
            NotifyPropertyChanged();
        }
    }

    public double LastCompressorServiceHours
    {
        get => _userAppSettings.LastCompressorServiceHours;
        set
        {
            if (value == _userAppSettings.LastCompressorServiceHours)
                return;
            _userAppSettings.LastCompressorServiceHours = value;
            _userSettingsService.SaveDeferred();
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// Not persisted; it holds the enum's default value until the first compressor update arrives.
    /// </summary>
    private CompressorTypes _compressorType;
    public CompressorTypes CompressorType
    {
        get => _compressorType;
        set
        {
            if (value == _compressorType)
                return;
            _compressorType = value;
            NotifyPropertyChanged();
        }
    }

    public TemperatureUnits CryomechTemperatureUnits
    {
        get => _userAppSettings.CryomechTemperatureUnits;
        set
        {
            if (value == _userAppSettings.CryomechTemperatureUnits)
                return;
            _userAppSettings.CryomechTemperatureUnits = value;
            _userSettingsService.SaveDeferred();
            NotifyPropertyChanged();
        }
    }

    private double _compressorHours;
    public double CompressorHours
    {
        get => _compressorHours;
        set
        {
            if (value == _compressorHours)
                return;
            _compressorHours = value;
            NotifyPropertyChanged();
        }
    }

    public SettingsPageModel(IUserSettingsService userSettingsService, 
        ICompressorMonitor compressorMonitor,
        ILogger<SettingsPageModel> logger)
    {
        _userSettingsService = userSettingsService;
        // The model keeps the service's own settings object, so its writes go straight into the
        // state that SaveDeferred serializes.
        _userAppSettings = userSettingsService.Settings;
        _userAppSettings.PropertyChanged += UserAppSettings_PropertyChanged;
        _compressorMonitor = compressorMonitor;
        _compressorMonitor.CompressorDataUpdatedUnsafe += CompressorMonitor_CompressorDataUpdatedUnsafe;
        _logger = logger;
            
        // For Major 1, Minor 2, Patch 3, PreReleaseLabel "beta" and PreReleaseRest "4" this gives
        // "Version 1.2.3 (beta 4)"; with no version both texts stay empty.
        var ver = AppSemanticVersionProvider.GetAppSemanticVersion();
        var versionText = string.Empty;
        var metaDataText = string.Empty;
        if (ver is not null)
        {
            versionText = $"Version {ver.Major}.{ver.Minor}.{ver.Patch}";
            if (ver.PreReleaseLabel is not null)
                versionText += $" ({ver.PreReleaseLabel} {ver.PreReleaseRest})";

            if (ver.BuildMetadata is not null)
                metaDataText += ver.BuildMetadata;
        }
        _version = versionText;
        _versionMetaData = metaDataText;

        _faTheme = Application.Current?.Styles[0] as FluentAvaloniaTheme;
        // If the stored name cannot be parsed, UpdateTheme logs it and the theme stays System.
        UpdateTheme(_userAppSettings.Theme);

        // The value assigned equals what the getter already returns, so this line neither saves
        // nor notifies.
        LastCompressorServiceHours = _userAppSettings.LastCompressorServiceHours;
        CompressorHours = _compressorMonitor.CompressorStatus.Hours;
    }
        
    /// <summary>
    /// Queues the work on Avalonia's UI thread, so these properties, and views bound to them,
    /// change there whatever thread raises the event.
    /// </summary>
    private void CompressorMonitor_CompressorDataUpdatedUnsafe(object? sender, CompressorStatusSnapshot e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
                CompressorHours = e.Hours;
                // The snapshot's byte is compared with each vendor's type bit value; a byte equal
                // to CompressorTypeSumitomo gives Sumitomo, and a byte matching none of the three
                // gives Unknown.
                CompressorType = e.CompressorType switch
                {
                    (byte)CryomechVendorSpecificStatusBits.CompressorTypeCryomech => CompressorTypes.Cryomech,
                    (byte)SumitomoVendorSpecificStatusBits.CompressorTypeSumitomo => CompressorTypes.Sumitomo,
                    (byte)CryomechRtuVendorSpecificStatusBits.CompressorTypeCryomechRtu => CompressorTypes.CryomechRTU,
                    _ => CompressorTypes.Unknown,
                };
            });
    }

    private void UserAppSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(UserAppSettings.Theme):
                // When this model made the change itself, the parsed value equals the current
                // theme, so the Theme setter returns at once.
                UpdateTheme(_userAppSettings.Theme);
                break;
            case nameof(UserAppSettings.LastCompressorServiceHours):
                // The settings object already holds the value, so only the notification is needed.
                NotifyPropertyChanged(nameof(LastCompressorServiceHours));
                break;
        }
    }

    /// <summary>
    /// Enum.Parse throws on null or on a name that is no ThemeOption member; the error is logged
    /// and the current theme is kept.
    /// </summary>
    private void UpdateTheme(string theme)
    {
        try
        {
            Theme = Enum.Parse<ThemeOption>(theme);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to parse theme '{theme}'", theme);
        }
    }
}
