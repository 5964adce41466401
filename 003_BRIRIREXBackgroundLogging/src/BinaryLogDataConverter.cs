using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// Writes and reads the binary log format: a file header of value definitions, then frames of a
/// 16-byte header followed by a payload.
/// </summary>
public class BinaryLogDataConverter
{
    // Version of the binary file format written by this library.
    public const ushort CurrentFormatVersionMajor = 1;
    public const ushort CurrentFormatVersionMinor = 0;

    /// <summary>
    /// The two frame IDs differ only in the lowest byte, so the first 4 bytes of a frame alone tell
    /// a sync frame from a delta frame.
    /// </summary>
    public static uint SyncFrameId { get; } = 0xFF11FF11;
    public static uint DeltaFrameId { get; } = 0xFF11FF10;

    /// <summary>
    /// Magic value at the start of a binary file header so readers can verify
    /// that the file is a BRIRIREX binary log of a compatible kind.
    /// </summary>
    public static uint FileHeaderMagic { get; } = 0xFF11FF12;

    /// <summary>
    /// Size in bytes of a frame header: 4 bytes frame ID + 8 bytes timestamp + 4 bytes payload length.
    /// </summary>
    public static int FrameHeaderSize { get; } =
        sizeof(uint) + sizeof(long) + sizeof(int);

    /// <summary>
    /// Size in bytes of the fixed-size preamble at the start of a file header:
    /// magic (4) + format version (2 major + 2 minor) + definition count (4) + definitions length (4).
    /// </summary>
    public static int FileHeaderPreambleSize { get; } =
        sizeof(uint) + (2 * sizeof(ushort)) + (2 * sizeof(int));

    /// <summary>
    /// Converts the data frame to bytes in the binary format.
    /// The format includes an "0xFF11FF11" frame ID for sync frames and
    /// "0xFF11FF10" frame ID for delta frames, followed by 8-byte timestamp, 
    /// 4-byte payload length, and then the payload containing each data item's 
    /// ID, value and any other required metadata.
    /// </summary>
    /// <param name="frame"></param>
    /// <returns></returns>
    public static byte[] ToBytes(BinaryDataFrame frame)
    {
        // BitConverter and MemoryMarshal.Read both use the machine's native byte order, so a file
        // reads back correctly only on a machine with the same byte order.
        List<byte> bytes = new List<byte>();
        if (frame.IsSyncFrame)
        {
            bytes.AddRange(BitConverter.GetBytes(SyncFrameId));
        }
        else
        {
            bytes.AddRange(BitConverter.GetBytes(DeltaFrameId));
        }
        // ToBinary keeps the DateTimeKind in the top bits, so these 8 bytes round-trip through
        // DateTime.FromBinary in ParseFrameHeader.
        bytes.AddRange(BitConverter.GetBytes(frame.TimeStamp.ToBinary()));

        // First write all the data frame items into a buffer
        var payloadBytes = new List<byte>();
        foreach (var item in frame.Values)
        {
            // ParseFrame reads each item back as a 2-byte ID followed by a value whose width comes
            // from that ID's definition, so these bytes must follow that layout.
            payloadBytes.AddRange(item.GetBytes());
        }
        // Add total payload length
        bytes.AddRange(BitConverter.GetBytes(payloadBytes.Count));

        // Add the data buffer to the final byte stream
        bytes.AddRange(payloadBytes.ToArray());

        return bytes.ToArray();
    }

    /// <summary>
    /// Builds the file header bytes: magic, format version, and the definitions from
    /// <paramref name="definitions"/> (format described in <see cref="BinaryLogFileHeader"/>).
    /// </summary>
    /// <param name="formatVersionMajor">The library's major format version.</param>
    /// <param name="formatVersionMinor">The library's minor format version.</param>
    /// <param name="definitions">The definitions to embed.</param>
    /// <returns>The serialized file header bytes.</returns>
    public static byte[] ToFileHeaderBytes(
        ushort formatVersionMajor,
        ushort formatVersionMinor,
        IEnumerable<LogDataDefinition> definitions)
    {
        // Copied once so the count written below always matches the entries serialized, even if
        // the source would enumerate differently a second time.
        var defs = new List<LogDataDefinition>(definitions);

        // Definitions span: { id (2 bytes), data type (1 byte), name length (4 bytes), name bytes } each.
        var definitionBytes = new List<byte>();
        foreach (var definition in defs)
        {
            // ParseFileHeader reads the ID as exactly 2 bytes, so the value written here must
            // produce 2 bytes.
            definitionBytes.AddRange(BitConverter.GetBytes(definition.Id));
            definitionBytes.Add((byte)definition.DataType);

            // The name is written as a 4-byte length followed by its UTF-8 bytes.
            byte[] nameBytes = Encoding.UTF8.GetBytes(definition.Name ?? string.Empty);
            // The length is in UTF-8 bytes, not characters. Example: "Temp°" is 5 characters but 6
            // bytes.
            definitionBytes.AddRange(BitConverter.GetBytes(nameBytes.Length));
            definitionBytes.AddRange(nameBytes);
        }

        var bytes = new List<byte>();
        bytes.AddRange(BitConverter.GetBytes(FileHeaderMagic));
        bytes.AddRange(BitConverter.GetBytes(formatVersionMajor));
        bytes.AddRange(BitConverter.GetBytes(formatVersionMinor));
        // Count and byte length let a reader take the 16-byte preamble first and then exactly this
        // many more bytes. Example: one definition named "Temp" is 2 + 1 + 4 + 4 = 11 bytes, so
        // the header is 27 bytes.
        bytes.AddRange(BitConverter.GetBytes(defs.Count));
        bytes.AddRange(BitConverter.GetBytes(definitionBytes.Count));
        bytes.AddRange(definitionBytes);

        return bytes.ToArray();
    }

    /// <summary>
    /// Parses the fixed-size preamble of the binary file header: magic, format version,
    /// definition count and definitions length. Throws if the supplied span is not large
    /// enough to parse the preamble; the caller should read at least
    /// <see cref="FileHeaderPreambleSize"/> bytes before calling this.
    /// </summary>
    /// <param name="bytes">Bytes starting at the beginning of a log file.</param>
    public static BinaryLogFileHeaderPreamble ParseFileHeaderPreamble(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < FileHeaderPreambleSize)
        {
            throw new ArgumentException(
                $"At least {FileHeaderPreambleSize} bytes are required. Received {bytes.Length} bytes.");
        }

        // Fields are read in the same order ToFileHeaderBytes writes them. Changing one side
        // without the other shifts every later field.
        int offset = 0;

        uint magic = MemoryMarshal.Read<uint>(bytes.Slice(offset, sizeof(uint)));
        offset += sizeof(uint);

        ushort formatVersionMajor = MemoryMarshal.Read<ushort>(bytes.Slice(offset, sizeof(ushort)));
        offset += sizeof(ushort);

        ushort formatVersionMinor = MemoryMarshal.Read<ushort>(bytes.Slice(offset, sizeof(ushort)));
        offset += sizeof(ushort);

        int definitionsCount = MemoryMarshal.Read<int>(bytes.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        int definitionsLength = MemoryMarshal.Read<int>(bytes.Slice(offset, sizeof(int)));
        offset += sizeof(int);

        // No field is validated here. Magic, counts and lengths are checked in ParseFileHeader.
        return new BinaryLogFileHeaderPreamble(
            magic,
            formatVersionMajor,
            formatVersionMinor,
            definitionsCount,
            definitionsLength);
    }

    /// <summary>
    /// Parses the definitions section of a file header using a preamble previously
    /// obtained from <see cref="ParseFileHeaderPreamble"/>. Report a user friendly
    /// <see cref="FormatException"/> if the span is too small for the declared definitions
    /// (e.g. the header is corrupt).
    /// </summary>
    /// <param name="preamble">The parsed fixed-size preamble.</param>
    /// <param name="bytesAfterPreamble">
    /// Bytes starting at the first byte after the preamble (i.e. the span passed to
    /// <see cref="ParseFileHeaderPreamble"/> must have been advanced by
    /// <see cref="FileHeaderPreambleSize"/>).
    /// </param>
    public static BinaryLogFileHeader ParseFileHeader(
        BinaryLogFileHeaderPreamble preamble,
        ReadOnlySpan<byte> bytesAfterPreamble)
    {
        // A negative declared length passes this test and is rejected further down.
        if (bytesAfterPreamble.Length < preamble.DefinitionsListLength)
        {
            throw new FormatException(
                "File header is too short to contain the required fields.");
        }

        if (preamble.Magic != FileHeaderMagic)
        {
            throw new FormatException(
                $"File header magic 0x{preamble.Magic:X8} does not match expected 0x{FileHeaderMagic:X8}.");
        }

        if (preamble.DefinitionsListCount < 0)
        {
            throw new FormatException(
                $"File header declares a negative definition count ({preamble.DefinitionsListCount}).");
        }

        if (preamble.DefinitionsListLength < 0)
        {
            throw new FormatException(
                $"File header declares a negative definitions length ({preamble.DefinitionsListLength}).");
        }

        int offset = 0;

        // Parse the definitions section starting after the preamble.
        // Each entry takes bytes, so the bytes bound the capacity whatever count the header declares.
        List<LogDataDefinition> definitions = new List<LogDataDefinition>(Math.Min(preamble.DefinitionsListCount, bytesAfterPreamble.Length));
        for (int i = 0; i < preamble.DefinitionsListCount; i++)
        {
            // Each entry needs at least: id (2 bytes) + data type (1 byte) + name length (4 bytes).
            const int minimumDefinitionEntryLength = sizeof(ushort) + 1 + sizeof(int);
            // Checked before each entry so a count larger than the data yields a FormatException
            // instead of an out-of-range read.
            if (offset + minimumDefinitionEntryLength > bytesAfterPreamble.Length)
            {
                throw new FormatException(
                    "File header is truncated within a definition entry.");
            }

            ushort id = MemoryMarshal.Read<ushort>(bytesAfterPreamble.Slice(offset, sizeof(ushort)));
            offset += sizeof(ushort);

            byte dataTypeByte = bytesAfterPreamble[offset];
            offset += sizeof(byte);

            int nameLength = MemoryMarshal.Read<int>(bytesAfterPreamble.Slice(offset, sizeof(int)));
            offset += sizeof(int);

            // The name is bounds-checked separately because its length comes from the data itself.
            if (nameLength < 0 || nameLength > bytesAfterPreamble.Length - offset)
            {
                throw new FormatException("File header definition name length is invalid or truncated.");
            }

            string name = Encoding.UTF8.GetString(bytesAfterPreamble.Slice(offset, nameLength));
            offset += nameLength;

            // An unknown type byte still casts to an undefined enum value. It is reported as
            // UnsupportedDataType only when a frame item uses that definition.
            definitions.Add(new LogDataDefinition
            {
                Id = id,
                DataType = (LogDataDefinitionType)dataTypeByte,
                Name = name
            });
        }

        // Compares against the whole span, not the declared length. The caller must therefore pass
        // exactly the definitions bytes; any trailing frame bytes fail here.
        if (offset != bytesAfterPreamble.Length)
        {
            throw new FormatException(
                $"File header definitions section length mismatch: declared {preamble.DefinitionsListLength} bytes but parsed {offset}.");
        }

        return new BinaryLogFileHeader(
            preamble.FormatVersionMajor,
            preamble.FormatVersionMinor,
            definitions);
    }

    /// <summary>
    /// Parses a single data frame into a <see cref="BinaryLogFrameReadResult"/>, which contains a
    /// <see cref="BinaryLogFrameHeader"/> and the <see cref="BinaryDataFrame"/> (which may be null
    /// if parsing fails). Any error encountered while parsing is returned as a
    /// <see cref="BinaryLogFrameReadError"/> rather than thrown.
    /// </summary>
    /// <param name="frameHeaderBytes">At least <see cref="FrameHeaderSize"/> bytes.</param>
    /// <param name="payload">The frame's payload bytes (length is taken from the parsed header).</param>
    /// <returns>A <see cref="BinaryLogFrameReadResult"/> with the parsed header and optional frame and errors.</returns>
    public static BinaryLogFrameReadResult ParseFrame(
        ReadOnlySpan<byte> frameHeaderBytes,
        ReadOnlySpan<byte> payload,
        IEnumerable<LogDataDefinition> dictionary)
    {
        // Always parse the header so the caller can see any errors in it (such as a truncated header or unknown frame ID),
        // even if the payload is missing or malformed.
        var header = ParseFrameHeader(frameHeaderBytes);

        // The caller must supply exactly FrameHeaderSize bytes for the header.
        if (frameHeaderBytes.Length != FrameHeaderSize)
        {
            return new BinaryLogFrameReadResult(
                Frame: null,
                Header: header,
                Error: new BinaryLogFrameReadError(
                    BinaryLogFrameReadErrorKind.HeaderNotEnoughBytesToParseHeader,
                    $"Frame header is {frameHeaderBytes.Length} bytes but must be {FrameHeaderSize} bytes"));
        }

        // Validate the frame type before trying to interpret anything else.
        if (header.FrameId != SyncFrameId && header.FrameId != DeltaFrameId)
        {
            return new BinaryLogFrameReadResult(
                Frame: null,
                Header: header,
                Error: new BinaryLogFrameReadError(
                    BinaryLogFrameReadErrorKind.UnknownFrameId,
                    $"Unknown frame ID: {header.FrameId}"));
        }

        // The timestamp (and the rest of the frame build from it) require a parsed timestamp.
        if (header.TimeStamp is null)
        {
            return new BinaryLogFrameReadResult(
                Frame: null,
                Header: header,
                Error: new BinaryLogFrameReadError(
                    BinaryLogFrameReadErrorKind.CouldNotParseTimestamp,
                    "Frame timestamp could not be parsed"));
        }

        // The frame cannot be read without a parsed payload length.
        if (header.PayloadLength is null)
        {
            return new BinaryLogFrameReadResult(
                Frame: null,
                Header: header,
                Error: new BinaryLogFrameReadError(
                    BinaryLogFrameReadErrorKind.HeaderIndicatedFewerBytesThanFrameDataPayload,
                    "Frame payload length could not be parsed"));
        }

        int declaredPayloadLength = header.PayloadLength!.Value;
        if (declaredPayloadLength < 0)
        {
            return new BinaryLogFrameReadResult(
                Frame: null,
                Header: header,
                Error: new BinaryLogFrameReadError(
                    BinaryLogFrameReadErrorKind.HeaderIndicatedNegativePayloadLength,
                    $"Header indicates negative payload length of {header.PayloadLength}"));
        }

        // Built before the payload walk so that an error partway through still returns the items
        // parsed up to that point.
        BinaryDataFrame frame = new BinaryDataFrame
        {
            IsSyncFrame = header.FrameId == SyncFrameId,
            TimeStamp = (DateTime)header.TimeStamp!
        };

        // A length mismatch is not fatal: the payload is walked as supplied. This error is
        // returned only if no item error occurs later, because an item error takes its place.
        BinaryLogFrameReadError? headerError = null;
        // In case the headers indicate an incorrect size for the supplied payload 
        if(payload.Length != header.PayloadLength)
        {
            // A payload shorter than declared maps to HeaderIndicatedMoreBytes, and a longer one
            // maps to HeaderIndicatedFewerBytes.
            headerError = new BinaryLogFrameReadError(
            payload.Length < header.PayloadLength!.Value
                ? BinaryLogFrameReadErrorKind.HeaderIndicatedMoreBytesThanFrameDataPayload
                : BinaryLogFrameReadErrorKind.HeaderIndicatedFewerBytesThanFrameDataPayload,
            $"Header indicates payload length of {header.PayloadLength} but payload is {payload.Length} bytes");
        }

        // Walk the payload: each item is a 2-byte data item ID followed by its value bytes,
        // whose width (and which read/convert to use) is determined by the matching definition's data type.
        int offset = 0;
        // An empty payload gives a frame with no values and no error.
        while (offset < payload.Length)
        {
            int itemStartOffset = offset;

            // Need at least the 2-byte data item ID.
            if (payload.Length - offset < sizeof(ushort))
            {
                return new BinaryLogFrameReadResult(
                    frame,
                    header,
                    Error: new BinaryLogFrameReadError(
                        BinaryLogFrameReadErrorKind.IncompleteDataItemId,
                        "Not enough bytes to parse data item ID",
                        itemStartOffset));
            }

            LogDataItem dataItem = new LogDataItem();
            dataItem.Id = MemoryMarshal.Read<ushort>(payload.Slice(offset, sizeof(ushort)));
            offset += sizeof(ushort);

            // Find the definition for this data item so we know its declared type.
            LogDataDefinition? definition = dictionary.FirstOrDefault(i => i.Id == dataItem.Id);
            if (definition is null)
            {
                // Parsing stops here because without a definition the value width, and so the
                // start of the next item, is unknown.
                return new BinaryLogFrameReadResult(
                    frame,
                    header,
                    Error: new BinaryLogFrameReadError(
                        BinaryLogFrameReadErrorKind.UnknownDataItemId,
                        $"Data item with ID {dataItem.Id} not found in dictionary, unable to parse remaining payload",
                        itemStartOffset,
                        dataItem.Id));
            }

            switch (definition.DataType)
            {
                case LogDataDefinitionType.Unsigned8:
                    {
                        int valueSize = 1;
                        if (valueSize + offset > payload.Length)
                        {
                            // The reported offset is where the value starts, 2 bytes after the
                            // item's ID, not where the item starts.
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = payload[offset];
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Signed8:
                    {
                        int valueSize = 1;
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        // Reinterprets the byte as signed, so 0xFF reads as -1.
                        dataItem.Value = unchecked((sbyte)payload[offset]);
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Unsigned16:
                    {
                        int valueSize = sizeof(ushort);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<ushort>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Signed16:
                    {
                        int valueSize = sizeof(short);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<short>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Unsigned32:
                    {
                        int valueSize = sizeof(uint);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<uint>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Signed32:
                    {
                        int valueSize = sizeof(int);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<int>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Unsigned64:
                    {
                        int valueSize = sizeof(ulong);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<ulong>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Signed64:
                    {
                        int valueSize = sizeof(long);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<long>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Float32:
                    {
                        int valueSize = sizeof(float);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<float>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                case LogDataDefinitionType.Float64:
                    {
                        int valueSize = sizeof(double);
                        if (valueSize + offset > payload.Length)
                        {
                            return IncompleteValue(frame, header, definition, dataItem.Id, offset);
                        }
                        dataItem.Value = MemoryMarshal.Read<double>(payload.Slice(offset, valueSize));
                        offset += valueSize;
                        break;
                    }
                default:
                    return new BinaryLogFrameReadResult(
                        frame,
                        header,
                        Error: new BinaryLogFrameReadError(
                            BinaryLogFrameReadErrorKind.UnsupportedDataType,
                            $"Invalid data type {definition.DataType}",
                            offset,
                            dataItem.Id));
            }

            // Added only after its value is fully read, so partial results never hold an item
            // without a value.
            frame.Values.Add(dataItem);
        }

        // A successful parse reports zero for FileOffset and FrameIndex.
        return new BinaryLogFrameReadResult(
            frame,
            header,
            headerError,
            FileOffset: 0,
            FrameIndex: 0);
    }


    /// <summary>
    /// Tolerant of short input: each field is read only if enough bytes are present, otherwise it
    /// is left null. 4 bytes give the ID, 12 give the timestamp, 16 give the length.
    /// </summary>
    public static BinaryLogFrameHeader ParseFrameHeader(ReadOnlySpan<byte> frameHeaderBytes)
    {
        // A raw copy is kept with the header so a caller can show the original bytes of a damaged
        // frame.
        byte[] frameHeaderRawBytes = frameHeaderBytes.ToArray();
        uint? frameId = null;
        // Stays null for an unknown frame ID, even though FrameId itself is set.
        bool? isSyncFrame = null;
        if (frameHeaderBytes.Length >= sizeof(uint))
        {
            frameId = MemoryMarshal.Read<uint>(frameHeaderBytes.Slice(0, sizeof(uint)));
            // Only a known frame ID determines whether this is a sync or delta frame
            if (frameId == SyncFrameId)
            {
                isSyncFrame = true;
            }
            else if (frameId == DeltaFrameId)
            {
                isSyncFrame = false;
            }
        }

        DateTime? timeStamp = null;
        if (frameHeaderBytes.Length >= sizeof(uint) + sizeof(ulong))
        {
            try
            {
                long binaryTimeStamp = MemoryMarshal.Read<long>(frameHeaderBytes.Slice(sizeof(uint), sizeof(ulong)));
                // FromBinary throws ArgumentException for a tick count outside DateTime's range.
                // That case is reported as a null timestamp instead.
                timeStamp = DateTime.FromBinary(binaryTimeStamp);
            }
            catch (ArgumentException)
            {
                // garbage timestamp value
                timeStamp = null;
            }
        }

        int? payloadLength = null;
        if (frameHeaderBytes.Length >= FrameHeaderSize)
        {
            payloadLength = MemoryMarshal.Read<int>(frameHeaderBytes.Slice(sizeof(uint) + sizeof(ulong), sizeof(int)));
        }

        return new BinaryLogFrameHeader(frameId, isSyncFrame, timeStamp, payloadLength, frameHeaderRawBytes);
    }

    /// <summary>
    /// Shared result for a value cut off by the end of the payload. It keeps the items already
    /// parsed.
    /// </summary>
    private static BinaryLogFrameReadResult IncompleteValue(
        BinaryDataFrame frame,
        BinaryLogFrameHeader header,
        LogDataDefinition definition,
        ushort dataItemId,
        int payloadOffset)
    {
        return new BinaryLogFrameReadResult(
            frame,
            header,
            Error: new BinaryLogFrameReadError(
                BinaryLogFrameReadErrorKind.IncompleteDataItemValue,
                $"Not enough bytes to parse {definition.DataType} '{definition.Name}' data item with ID {dataItemId}",
                payloadOffset,
                dataItemId));
    }
}
