/*
 * Describes why a frame failed to read, with optional payload offset, item Id and exception.
 */
namespace BRIRIREX.BackgroundLogging;

public sealed record BinaryLogFrameReadError(
    BinaryLogFrameReadErrorKind Kind,
    string Message,
    int? PayloadOffset = null,
    ushort? DataItemId = null,
    Exception? Exception = null);
