/*
 * An init-only record holding one compressor reading: a communication-error flag, a raw type byte,
 * a signed status, an error code, six float measurements and error text. As a record, two
 * snapshots with equal values compare as equal.
 */
namespace BRIRIREX.HealthMonitor.Compressor;
public record CompressorStatusSnapshot
{
    public bool CommunicationError { get; init; }
    public byte CompressorType { get; init; }
    public sbyte Status { get; init; }
    public ushort ErrorCode { get; init; }
    public float Pressure { get; init; }
    public float SecondStageTemp { get; init; }
    public float HeliumTemp { get; init; }
    public float WaterInTemp { get; init; }
    public float WaterOutTemp { get; init; }
    public float Hours { get; init; }
    public string ErrorString { get; init; } = "";

    /// <summary>
    /// Every parameter is optional, so a bare construction gives zeroed readings, an empty error
    /// string and CompressorType 3. Because the properties are init-only, callers can also set them
    /// in an object initializer or derive a copy with a with expression.
    /// </summary>
    public CompressorStatusSnapshot(
        bool communicationError = false,
        byte compressorType = 3,
        sbyte status = 0,
        ushort errorCode = 0,
        float pressure = 0,
        float secondStageTemp = 0,
        float heliumTemp = 0,
        float waterInTemp = 0,
        float waterOutTemp = 0,
        float hours = 0,
        string errorString = "")
    {
        CommunicationError = communicationError;
        CompressorType = compressorType;
        Status = status;
        ErrorCode = errorCode;
        Pressure = pressure;
        SecondStageTemp = secondStageTemp;
        HeliumTemp = heliumTemp;
        WaterInTemp = waterInTemp;
        WaterOutTemp = waterOutTemp;
        Hours = hours;
        ErrorString = errorString;
    }
}
