/*
 * Frame header fields, each null when not read, plus the raw header bytes.
 */
namespace BRIRIREX.BackgroundLogging;

public sealed record BinaryLogFrameHeader(
    uint? FrameId,
    bool? IsSyncFrame,
    DateTime? TimeStamp,
    int? PayloadLength,
    byte[] RawBytes);
