namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// The values captured at one point in time.
/// </summary>
public class LogDataFrame
{
    /// <summary>
    /// The time the frame was created, unless set otherwise.
    /// </summary>
    public DateTime TimeStamp { get; set; } = DateTime.Now;

    public List<LogDataItem> Values { get; } = new();
}
