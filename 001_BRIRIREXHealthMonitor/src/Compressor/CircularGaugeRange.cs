namespace BRIRIREX.HealthMonitor.Compressor;

/// <summary>
/// Bounds of a circular gauge from its low end to its high end. The five bands (low error, low
/// warning, good, high warning, high error) lie between consecutive bounds.
/// </summary>
public record CircularGaugeRange(double Min, double LowError, double LowWarning, double HighWarning, double HighError, double Max)
{
    public double LowErrorRange => LowError - Min;
    public double LowWarningRange => LowWarning - LowError;
    public double GoodRange => HighWarning - LowWarning;
    public double HighWarningRange => HighError - HighWarning;
    public double HighErrorRange => Max - HighError;

    public static CircularGaugeRange FromOperatingRange(OperatingRange range) =>
        new(range.Minimum, range.LowError, range.LowWarning, range.HighWarning, range.HighError, range.Maximum);
}
