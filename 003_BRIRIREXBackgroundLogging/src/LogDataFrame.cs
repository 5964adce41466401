namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// The values captured at one point in time.
/// </summary>
public class LogDataFrame
{
    public DateTime TimeStamp { get; set; }

    public List<LogDataItem> Values { get; } = new();
}
