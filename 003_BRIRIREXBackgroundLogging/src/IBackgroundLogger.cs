/*
 * Frames are encoded against the definitions last given to SetDataDefinitions. Reads return each
 * frame with the definitions it was stored under, and a time range comes back as one segment per
 * schema.
 */
namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// Stores log frames and reads them back.
/// </summary>
public interface IBackgroundLogger
{
    void SetDataDefinitions(IEnumerable<LogDataDefinition> definitions);

    Task LogFrameAsync(LogDataFrame frame, CancellationToken cancellationToken = default);

    Task<LogFrameReadResult?> GetOldestStoredFrameAsync(CancellationToken cancellationToken = default);

    Task<LogFrameReadResult?> GetNewestStoredFrameAsync(CancellationToken cancellationToken = default);

    Task<long> GetSizeOfStoredDataAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LogDataSegment>> GetFramesAsync(DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default);
}
