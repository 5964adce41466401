namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// What a binary log file turned out to be when read.
/// </summary>
public enum BinaryLogFileKind
{
    Empty,
    Headered,
    LegacyHeaderless,
    Unrecognized
}
