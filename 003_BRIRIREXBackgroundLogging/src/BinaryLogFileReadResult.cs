/*
 * Groups a log file's kind, its header and the read outcome of each frame.
 */
namespace BRIRIREX.BackgroundLogging;

public sealed record BinaryLogFileReadResult(
    BinaryLogFileKind Kind,
    BinaryLogFileHeader Header,
    IReadOnlyList<BinaryLogFrameReadResult> FrameResults);
