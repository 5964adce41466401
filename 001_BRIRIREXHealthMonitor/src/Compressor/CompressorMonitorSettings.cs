/*
 * These are the configuration shapes for the compressor monitor. CompressorMonitorSettings carries
 * the polling interval and the SDO definitions that CompressorMonitorSdos turns into LogicalSdo
 * holders. The records group six-value operating ranges per quantity and per vendor, and, for
 * pressure and second-stage temperature, also per compressor on/off state. Every default range is
 * all zeros until configuration supplies values.
 */
using BRIRIREX.Can;
using BRIRIREX.HealthMonitor;
using System;

namespace BRIRIREX.HealthMonitor.Compressor
{
    /// <summary>
    /// The gauge design instance supplies these in ascending declaration order (Minimum 0, LowError
    /// 10, LowWarning 30, HighWarning 70, HighError 90, Maximum 100); the record itself does not
    /// check the order.
    /// </summary>
    public record OperatingRange
    {
        public double Minimum { get; init; } = 0;
        public double LowError { get; init; } = 0;
        public double LowWarning { get; init; } = 0;
        public double HighWarning { get; init; } = 0;
        public double HighError { get; init; } = 0;
        public double Maximum { get; init; } = 0;
    }
    public record CompressorStateDependentRanges
    {
        public OperatingRange PressureOperatingRange { get; init; } = new OperatingRange();
        public OperatingRange SecondStageTempOperatingRange { get; init; } = new OperatingRange();
    }
    public record CompressorRanges
    {
        public OperatingRange HeliumTempOperatingRange { get; init; } = new OperatingRange();
        public OperatingRange WaterOutTempOperatingRange { get; init; } = new OperatingRange();
        public OperatingRange WaterInTempOperatingRange { get; init; } = new OperatingRange();
        public CompressorStateDependentRanges CompressorOnRanges { get; init; } = new CompressorStateDependentRanges();
        public CompressorStateDependentRanges CompressorOffRanges { get; init; } = new CompressorStateDependentRanges();
        public OperatingRange HoursOperatingRange { get; init; } = new OperatingRange();
    }

    /// <summary>
    /// Values absent from configuration keep these defaults. The monitor reads this object once, in
    /// its constructor.
    /// </summary>
    public class CompressorMonitorSettings
    {
        // MONITOR SETTINGS
        public int UpdateIntervalMs { get; set; } = 1000;

        // COMMON SDOs

        public SdoDefinition CompressorStatusSdo { get; set; } = new SdoDefinition("Compressor Status", 0x05, "0x6600", "0x02", SdoAccessType.ReadOnly, SdoDataType.Signed8); // int8
        /// <summary>
        /// The declared data types line up with the GetData types in the polling loop: Unsigned16
        /// is read as ushort, Unsigned8 as byte, Float32 as float and Signed8 as sbyte. A type
        /// change here should go with the matching read change.
        /// </summary>
        public SdoDefinition CompressorErrorCodeSdo { get; set; } = new SdoDefinition("Compressor Error Code", 0x05, "0x6600", "0x03", SdoAccessType.ReadOnly, SdoDataType.Unsigned16); // uint16
        public SdoDefinition CompressorTypeSdo { get; set; } = new SdoDefinition("Compressor Type", 0x05, "0x6600", "0x04", SdoAccessType.ReadWrite, SdoDataType.Unsigned8); // uint8
        public SdoDefinition SecondStageTempSdo { get; set; } = new SdoDefinition("Second Stage Temp", 0x05, "0x6051", "0x06", SdoAccessType.ReadWrite, SdoDataType.Float32); // float32

        /// <summary>
        /// Each vendor's SDO definitions sit next to that vendor's ranges; CompressorMonitorSdos
        /// converts only the SDO groups.
        /// </summary>
        public SumitomoSdoDefinitions SumitomoSdos { get; set; } = new SumitomoSdoDefinitions();
        public CompressorRanges SumitomoRanges { get; set; } = new CompressorRanges();
        public CryomechRtuSdoDefinitions CryomechRtuSdos { get; set; } = new CryomechRtuSdoDefinitions();        
        public CompressorRanges CryomechRtuRanges { get; set; } = new CompressorRanges();
    }
}
