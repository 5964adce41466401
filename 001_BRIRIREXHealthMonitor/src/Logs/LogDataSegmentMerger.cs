using BRIRIREX.BackgroundLogging;

namespace BRIRIREX.HealthMonitor.Logs;

/// <summary>
/// Joins the segments GetFramesAsync returns (one per schema) into one segment for the export.
/// </summary>
public static class LogDataSegmentMerger
{
    public static LogDataSegment Merge(IReadOnlyList<LogDataSegment> segments)
    {
        var definitions = segments.SelectMany(segment => segment.Definitions).ToList();
        var frames = segments.SelectMany(segment => segment.Frames).OrderBy(frame => frame.TimeStamp).ToList();
        return new LogDataSegment(definitions, frames);
    }
}
