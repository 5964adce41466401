/*
 * Converts between Fahrenheit, Celsius and Kelvin, with Celsius as the hub: 212 °F gives (212 −
 * 32) × 5 / 9 = 100 °C.
 */
namespace BRIRIREX.HealthMonitor.Core;

public static class TemperatureConvert
{
    public static double FahrenheitToCelsius(double fahrenheit) => (fahrenheit - 32.0) * 5.0 / 9.0;

    public static double CelsiusToFahrenheit(double celsius) => celsius * 9.0 / 5.0 + 32.0;

    public static double KelvinToCelsius(double kelvin) => kelvin - 273.15;

    public static double CelsiusToKelvin(double celsius) => celsius + 273.15;
}
