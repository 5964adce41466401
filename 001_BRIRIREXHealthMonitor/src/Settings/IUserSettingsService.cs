/*
 * Declares theme and temperature-unit options and a settings service that exposes user settings
 * and offers two save methods.
 */
namespace BRIRIREX.HealthMonitor.Settings;

public enum ThemeOption
{
    Light,
    Dark,
    System
}

public enum TemperatureUnits
{
    Celsius,
    Fahrenheit
}

public interface IUserSettingsService
{
    UserAppSettings Settings { get; }

    void Save();

    void SaveDeferred();
}
