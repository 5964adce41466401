namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// A frame carries an item whose id is not among the data definitions.
/// </summary>
public class UnknownLogDataIdException(ushort id, DateTime timeStamp)
    : Exception($"Log data id {id} of the frame at {timeStamp:O} has no data definition.")
{
    public ushort Id { get; } = id;
}

/// <summary>
/// A log file was written in a format version this library cannot read.
/// </summary>
public class UnsupportedLogFormatVersionException(ushort formatVersionMajor, ushort formatVersionMinor, string filePath)
    : Exception($"Log file '{filePath}' has unsupported format version {formatVersionMajor}.{formatVersionMinor}.")
{
    public string FilePath { get; } = filePath;
    public ushort FormatVersionMajor { get; } = formatVersionMajor;
    public ushort FormatVersionMinor { get; } = formatVersionMinor;
}
