using System.Collections.Generic;

namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// Each binary log file begins with a magic value, the format version of the binary file,
/// and a list of values and their types. This is so the reader can determine what data is inside
/// the file and how to interpret it.
///
/// File headers start with a fixed-size preamble (magic, format version, definition count, definitions length)
/// followed by the variable-length list of definitions themselves (each entry being data item ID, data type, and name).
/// The preamble lets a reader know how many bytes to read next in order to parse the rest of the definitions.
/// </summary>
/// <param name="FormatVersionMajor">The major version of the binary file format, to allow future changes to the format.</param>
/// <param name="FormatVersionMinor">The minor version of the binary file format, to allow future backwards compatible changes to the format.</param>
/// <param name="Definitions">The list of data item IDs and their types used within the binary file (and their associated names and types).</param>
public sealed record BinaryLogFileHeader(
    ushort FormatVersionMajor,
    ushort FormatVersionMinor,
    IReadOnlyList<LogDataDefinition> Definitions);

/// <summary>
/// The fixed-size portion of a binary log file header — everything that appears before the
/// variable-length definitions section. Reading these bytes first lets the caller determine
/// how many bytes to read next in order to parse the full <see cref="BinaryLogFileHeader"/>.
/// </summary>
/// <param name="Magic">Magic value so readers can verify the file is a compatible BRIRIREX binary log.</param>
/// <param name="FormatVersionMajor">The major version of the binary file format.</param>
/// <param name="FormatVersionMinor">The minor version of the binary file format.</param>
/// <param name="DefinitionsListCount">Number of definitions that follow the preamble.</param>
/// <param name="DefinitionsListLength">Number of bytes occupied by the variable-length definitions section.</param>
public sealed record BinaryLogFileHeaderPreamble(
    uint Magic,
    ushort FormatVersionMajor,
    ushort FormatVersionMinor,
    int DefinitionsListCount,
    int DefinitionsListLength);
