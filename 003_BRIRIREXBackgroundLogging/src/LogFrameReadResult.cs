namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// A stored frame with the definitions of the file it was read from.
/// </summary>
public sealed record LogFrameReadResult(LogDataFrame Frame, IReadOnlyList<LogDataDefinition> Definitions);
