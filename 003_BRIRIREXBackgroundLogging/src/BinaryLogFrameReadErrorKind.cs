/*
 * Why a binary log frame failed to parse: a bad header or timestamp, a payload length that
 * disagrees with the header, or unknown or truncated data items.
 */
namespace BRIRIREX.BackgroundLogging;

public enum BinaryLogFrameReadErrorKind
{
    HeaderNotEnoughBytesToParseHeader,
    UnknownFrameId,
    CouldNotParseTimestamp,
    HeaderIndicatedFewerBytesThanFrameDataPayload,
    HeaderIndicatedMoreBytesThanFrameDataPayload,
    HeaderIndicatedNegativePayloadLength,
    IncompleteDataItemId,
    UnknownDataItemId,
    IncompleteDataItemValue,
    UnsupportedDataType,
    IncompleteHeader,
    ParseError,
    NotEnoughDataAvailable
}
