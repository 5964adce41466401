namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// Type of a logged value. Stored as one byte in the file header, so the order must not change.
/// </summary>
public enum LogDataDefinitionType : byte
{
    Unsigned8,
    Signed8,
    Unsigned16,
    Signed16,
    Unsigned32,
    Signed32,
    Unsigned64,
    Signed64,
    Float32,
    Float64
}
