namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// Frames that share one set of definitions (one schema).
/// </summary>
public sealed record LogDataSegment(IReadOnlyList<LogDataDefinition> Definitions, IReadOnlyList<LogDataFrame> Frames);
