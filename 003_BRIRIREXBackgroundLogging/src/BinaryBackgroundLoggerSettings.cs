/*
 * Mutable logger settings whose defaults apply until a caller assigns other values.
 */
namespace BRIRIREX.BackgroundLogging;

public class BinaryBackgroundLoggerSettings
{
    public string LogsDirectory { get; set; } = "logs";
    public int MaxMonths { get; set; } = 2;
    public int SyncFrameEvery { get; set; } = 30;
}
