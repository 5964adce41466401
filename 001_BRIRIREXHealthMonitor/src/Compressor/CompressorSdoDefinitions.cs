/*
 * Default CANopen SDO entries for the supported compressor makes, with one class per make and one
 * property per value read from it. Each entry gives a display name, node 5, an index and a
 * subindex as hex strings, an access type and a data type. The data type fixes how many bytes come
 * back and which CLR type GetData<T> must be called with, so an entry's type and its reader change
 * together. Every property has a setter, so any default can be replaced after construction.
 */
using BRIRIREX.Can;

namespace BRIRIREX.HealthMonitor.Compressor
{
    /// <summary>
    /// All entries sit on node 5 under index 0x6700. The seven Unsigned16 entries are read as
    /// ushort, Version and Elapsed Hours as float, and the error string as string.
    /// </summary>
    public class SumitomoSdoDefinitions
    {
        /// <summary>
        /// Data types here must match the GetData&lt;T&gt; calls in the service: Unsigned16 with
        /// ushort, Float32 with float, and String with string.
        /// </summary>
        public SdoDefinition Temperature1Sdo { get; set; } = new("Helium Discharge Temp", 5, "0x6700", "0x01", SdoAccessType.WriteOnly, SdoDataType.Unsigned16);
        public SdoDefinition Temperature2Sdo { get; set; } = new("Water Out Temp", 5, "0x6700", "0x02", SdoAccessType.WriteOnly, SdoDataType.Unsigned16);
        public SdoDefinition Temperature3Sdo { get; set; } = new("Water In Temp", 5, "0x6700", "0x03", SdoAccessType.WriteOnly, SdoDataType.Unsigned16);
        public SdoDefinition Temperature4Sdo { get; set; } = new("Temperature 4 (inactive)", 5, "0x6700", "0x04", SdoAccessType.WriteOnly, SdoDataType.Unsigned16);
        public SdoDefinition Pressure1Sdo { get; set; } = new("Return Pressure", 5, "0x6700", "0x05", SdoAccessType.WriteOnly, SdoDataType.Unsigned16);
        public SdoDefinition Pressure2Sdo { get; set; } = new("Supply Pressure", 5, "0x6700", "0x06", SdoAccessType.WriteOnly, SdoDataType.Unsigned16);
        public SdoDefinition StatusSdo { get; set; } = new("Status", 5, "0x6700", "0x07", SdoAccessType.WriteOnly, SdoDataType.Unsigned16);
        /// <summary>
        /// Version and Hours are the only Float32 entries in this class, four bytes each, read with
        /// GetData&lt;float&gt;.
        /// </summary>
        public SdoDefinition VersionSdo { get; set; } = new("Version", 5, "0x6700", "0x08", SdoAccessType.WriteOnly, SdoDataType.Float32);
        public SdoDefinition HoursSdo { get; set; } = new("Elapsed Hours", 5, "0x6700", "0x09", SdoAccessType.WriteOnly, SdoDataType.Float32);
        public SdoDefinition ErrorStringSdo { get; set; } = new("Error String", 5, "0x6700", "0x10", SdoAccessType.WriteOnly, SdoDataType.String);

        /// <summary>
        /// Empty constructor; every entry comes from its property initializer.
        /// </summary>
        public SumitomoSdoDefinitions() { }
    }

    /// <summary>
    /// Cryomech entries use index 0x6900 on node 5 with contiguous subindices 0x01 to 0x11.
    /// Signed16 entries are read as short and Float32 entries as float, so changing a type here
    /// needs the matching GetData&lt;T&gt; change.
    /// </summary>
    public class CryomechRtuSdoDefinitions
    {
        /// <summary>
        /// Node 5 is used for every entry.
        /// </summary>
        public SdoDefinition EnableDisableSdo { get; set; } = new("Enable/Disable", 5, "0x6900", "0x01", SdoAccessType.ReadOnly, SdoDataType.Signed16);
        /// <summary>
        /// Enable/Disable, Operating State and Compressor Running are the three Signed16 entries,
        /// read as short. From Warning State on, every entry except the error string is Float32.
        /// </summary>
        public SdoDefinition OperatingStateSdo { get; set; } = new("Operating State", 5, "0x6900", "0x02", SdoAccessType.ReadOnly, SdoDataType.Signed16);
        public SdoDefinition CompressorRunningSdo { get; set; } = new("Compressor Running", 5, "0x6900", "0x03", SdoAccessType.ReadOnly, SdoDataType.Signed16);
        public SdoDefinition WarningStateSdo { get; set; } = new("Warning State", 5, "0x6900", "0x04", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition AlarmStateSdo { get; set; } = new("Alarm State", 5, "0x6900", "0x05", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition CoolantInTempSdo { get; set; } = new("Coolant In Temp", 5, "0x6900", "0x06", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition CoolantOutTempSdo { get; set; } = new("Coolant Out Temp", 5, "0x6900", "0x07", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition OilTempSdo { get; set; } = new("Oil Temp", 5, "0x6900", "0x08", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition HeliumTempSdo { get; set; } = new("Helium Temp", 5, "0x6900", "0x09", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition LowPressureSdo { get; set; } = new("Low Pressure", 5, "0x6900", "0x0A", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition LowPressureAverageSdo { get; set; } = new("Low Pressure Avrg", 5, "0x6900", "0x0B", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition HighPressureSdo { get; set; } = new("High Pressure", 5, "0x6900", "0x0C", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition HighPressureAverageSdo { get; set; } = new("High Pressure Avrg", 5, "0x6900", "0x0D", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition DeltaPressureAverageSdo { get; set; } = new("Delta Pressure Avrg", 5, "0x6900", "0x0E", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition MotorCurrentSdo { get; set; } = new("Motor Current", 5, "0x6900", "0x0F", SdoAccessType.ReadOnly, SdoDataType.Float32);
        public SdoDefinition HoursSdo { get; set; } = new("Hours of Operation", 5, "0x6900", "0x10", SdoAccessType.ReadOnly, SdoDataType.Float32);
        /// <summary>
        /// The last subindex, 0x11, is the only String entry and is read with
        /// GetData&lt;string&gt;.
        /// </summary>
        public SdoDefinition ErrorStringSdo { get; set; } = new("Error String", 5, "0x6900", "0x11", SdoAccessType.ReadOnly, SdoDataType.String);

        /// <summary>
        /// Empty constructor; every entry comes from its property initializer.
        /// </summary>
        public CryomechRtuSdoDefinitions() { }
    }
}
