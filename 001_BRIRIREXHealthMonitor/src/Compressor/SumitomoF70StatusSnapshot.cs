/*
 * Immutable record holding one status reading for this compressor type. It adds four temperatures,
 * two pressures, a device status word and a version to the shared base snapshot. The main
 * constructor fills both the base fields and these raw ones. The copy constructor relies on the
 * base to copy shared fields and then copies the extra ones.
 */
using BRIRIREX.HealthMonitor.Compressor;


namespace BRIRIREX.HealthMonitor.Compressor;

public record SumitomoF70StatusSnapshot: CompressorStatusSnapshot
{
    public ushort Temperature1 { get; init; }
    public ushort Temperature2 { get; init; }
    public ushort Temperature3 { get; init; }
    public ushort Temperature4 { get; init; }
    public ushort Pressure1 { get; init; }
    public ushort Pressure2 { get; init; }
    public ushort SumitomoStatus { get; init; }
    public float Version { get; init; }
    /// <summary>
    /// All parameters are optional; defaults give zero readings, compressorType 3 and an empty
    /// error string.
    /// </summary>
    public SumitomoF70StatusSnapshot(
        bool communicationError = false,
        byte compressorType = 3,
        sbyte status = 0,
        ushort errorCode = 0,
        float secondStageTemp = 0.0f,
        ushort temperature1 = 0,
        ushort temperature2 = 0,
        ushort temperature3 = 0,
        ushort temperature4 = 0,
        ushort pressure1 = 0,
        ushort pressure2 = 0,
        ushort sumitomoStatus = 0,
        float version = 0,
        float hours = 0.0f,
        string errorString = "") :base()
    {
        CommunicationError = communicationError;
        CompressorType = compressorType;
        Status = status;
        ErrorCode = errorCode;
        // The ushort pressure1 converts implicitly on assignment, so Pressure and Pressure1 hold
        // the same value; pressure2 only reaches Pressure2.
        Pressure = pressure1;
        SecondStageTemp = secondStageTemp;
        // The numbered readings map to the shared fields out of order: temperature1 goes to
        // HeliumTemp, temperature3 to WaterInTemp, and temperature2 to WaterOutTemp. For example,
        // temperature2 = 30, temperature3 = 25 gives WaterInTemp 25 and WaterOutTemp 30.
        // Temperature4 has no base counterpart.
        HeliumTemp = temperature1;
        WaterInTemp = temperature3;
        WaterOutTemp = temperature2;
        Hours = hours;
        ErrorString = errorString;

        Temperature1 = temperature1;
        Temperature2 = temperature2;
        Temperature3 = temperature3;
        Temperature4 = temperature4;
        Pressure1 = pressure1;
        Pressure2 = pressure2;
        SumitomoStatus = sumitomoStatus;
        Version = version;
    }
    /// <summary>
    /// With-expressions call this constructor. The base(data) call copies the shared fields, and
    /// the body copies the numbered readings, status and version.
    /// </summary>
    public SumitomoF70StatusSnapshot(SumitomoF70StatusSnapshot data): base(data)
    {
        Temperature1 = data.Temperature1;
        Temperature2 = data.Temperature2;
        Temperature3 = data.Temperature3;
        Temperature4 = data.Temperature4;
        Pressure1 = data.Pressure1;
        Pressure2 = data.Pressure2;
        SumitomoStatus = data.SumitomoStatus;
        Version = data.Version;
    }
}
