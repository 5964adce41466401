/*
 * Immutable record holding one status reading for this compressor type. It adds its own readings
 * (states, coolant and oil temperatures, low/high pressures and averages, motor current) to the
 * shared base snapshot. The main constructor fills both the base's common properties and these
 * extra ones, so code that only knows the base type still sees pressure and water temperatures.
 * The copy constructor lets the base copy shared fields first and then copies the extra ones.
 */
using BRIRIREX.HealthMonitor.Compressor;


namespace BRIRIREX.HealthMonitor.Compressor;

public record CryomechRtuStatusSnapshot: CompressorStatusSnapshot
{
    public short EnableDisable { get; init; }
    public short OperatingState { get; init; }
    public short CompressorRunning { get; init; }
    public float WarningState { get; init; }
    public float AlarmState { get; init; }
    public float CoolantInTemp { get; init; }
    public float CoolantOutTemp { get; init; }
    public float OilTemp { get; init; }
    public float LowPressure { get; init; }
    public float LowPressureAverage { get; init; }
    public float HighPressure { get; init; }
    public float HighPressureAverage { get; init; }
    public float DeltaPressureAverage { get; init; }
    public float MotorCurrent { get; init; }
    /// <summary>
    /// Every parameter is optional, so a bare call gives an all-zero snapshot with compressorType 3
    /// and an empty error string.
    /// </summary>
    public CryomechRtuStatusSnapshot(
        bool communicationError = false,
        byte compressorType = 3,
        sbyte status = 0,
        ushort errorCode = 0,
        float secondStageTemp = 0.0f,
        short enableDisable = 0,
        short operatingState = 0,
        short compressorRunning = 0,
        float warningState = 0.0f,
        float alarmState = 0.0f,
        float coolantInTemp = 0.0f,
        float coolantOutTemp = 0.0f,
        float oilTemp = 0.0f,
        float heliumTemp = 0.0f,
        float lowPressure = 0.0f,
        float lowPressureAverage = 0.0f,
        float highPressure = 0.0f,
        float highPressureAverage = 0.0f,
        float deltaPressureAverage = 0.0f,
        float motorCurrent = 0.0f,
        float hours = 0.0f,
        string errorString = "") : base()
    {
        CommunicationError = communicationError;
        CompressorType = compressorType;
        Status = status;
        ErrorCode = errorCode;
        // The shared Pressure is fed from highPressure, so HighPressure and Pressure always start
        // equal; lowPressure only reaches LowPressure.
        Pressure = highPressure;
        SecondStageTemp = secondStageTemp;
        HeliumTemp = heliumTemp;
        // Coolant temperatures fill both the base WaterInTemp/WaterOutTemp and this record's
        // CoolantInTemp/CoolantOutTemp with the same value, e.g. coolantInTemp 18.5 sets both to
        // 18.5.
        WaterInTemp = coolantInTemp;
        WaterOutTemp = coolantOutTemp;
        Hours = hours;
        ErrorString = errorString;
        EnableDisable = enableDisable;
        OperatingState = operatingState;
        CompressorRunning = compressorRunning;
        WarningState = warningState;
        AlarmState = alarmState;
        CoolantInTemp = coolantInTemp;
        CoolantOutTemp = coolantOutTemp;
        OilTemp = oilTemp;
        LowPressure = lowPressure;
        LowPressureAverage = lowPressureAverage;
        HighPressure = highPressure;
        HighPressureAverage = highPressureAverage;
        DeltaPressureAverage = deltaPressureAverage;
        MotorCurrent = motorCurrent;
    }
    /// <summary>
    /// A declared copy constructor on a record is the one that with-expressions call. base(data)
    /// hands the shared fields to the base record, and the body copies the rest.
    /// </summary>
    public CryomechRtuStatusSnapshot(CryomechRtuStatusSnapshot data):base(data)
    {
        EnableDisable = data.EnableDisable;
        OperatingState = data.OperatingState;
        CompressorRunning = data.CompressorRunning;
        WarningState = data.WarningState;
        AlarmState = data.AlarmState;
        CoolantInTemp = data.CoolantInTemp;
        CoolantOutTemp = data.CoolantOutTemp;
        OilTemp = data.OilTemp;
        LowPressure = data.LowPressure;
        LowPressureAverage = data.LowPressureAverage;
        HighPressure = data.HighPressure;
        HighPressureAverage = data.HighPressureAverage;
        DeltaPressureAverage = data.DeltaPressureAverage;
        MotorCurrent = data.MotorCurrent;
    }
}
