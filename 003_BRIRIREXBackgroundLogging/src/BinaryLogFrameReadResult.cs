/*
 * One frame's read outcome, located by its file offset and frame index.
 */
namespace BRIRIREX.BackgroundLogging;

public sealed record BinaryLogFrameReadResult(
    BinaryDataFrame? Frame,
    BinaryLogFrameHeader? Header,
    BinaryLogFrameReadError? Error,
    long FileOffset = 0,
    int FrameIndex = 0)
{
    public bool IsSuccess => Error is null;

    /// <summary>
    /// True when a frame was produced even though an error was recorded.
    /// </summary>
    public bool HasPartialFrame => Frame is not null && Error is not null;
}
