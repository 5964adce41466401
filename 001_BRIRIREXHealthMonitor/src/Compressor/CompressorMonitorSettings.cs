using BRIRIREX.Can;
using BRIRIREX.HealthMonitor.Core.Models;

namespace BRIRIREX.HealthMonitor.Compressor
{
    /// <summary>
    /// Defaults that configuration binding may override entry by entry. Subindices are hex strings,
    /// so "0x10" for the error string is sixteen and follows "0x09".
    /// </summary>
    public class SumitomoSdoDefinitions
    {
        /// <summary>
        /// Data types here must match the GetData&lt;T&gt; calls in the service: UnsignedShort with
        /// ushort, Float with float, and StringAscii with string.
        /// </summary>
        public SdoDefinition Temperature1Sdo { get; set; } = new("Helium Discharge Temp", 5, "0x6700", "0x01", SdoAccessType.WriteOnly, SdoDataType.UnsignedShort);
        public SdoDefinition Temperature2Sdo { get; set; } = new("Water Out Temp", 5, "0x6700", "0x02", SdoAccessType.WriteOnly, SdoDataType.UnsignedShort);
        public SdoDefinition Temperature3Sdo { get; set; } = new("Water In Temp", 5, "0x6700", "0x03", SdoAccessType.WriteOnly, SdoDataType.UnsignedShort);
        public SdoDefinition Temperature4Sdo { get; set; } = new("Temperature 4 (inactive)", 5, "0x6700", "0x04", SdoAccessType.WriteOnly, SdoDataType.UnsignedShort);
        public SdoDefinition Pressure1Sdo { get; set; } = new("Return Pressure", 5, "0x6700", "0x05", SdoAccessType.WriteOnly, SdoDataType.UnsignedShort);
        public SdoDefinition Pressure2Sdo { get; set; } = new("Supply Pressure", 5, "0x6700", "0x06", SdoAccessType.WriteOnly, SdoDataType.UnsignedShort);
        public SdoDefinition StatusSdo { get; set; } = new("Status", 5, "0x6700", "0x07", SdoAccessType.WriteOnly, SdoDataType.UnsignedShort);
        public SdoDefinition VersionSdo { get; set; } = new("Version", 5, "0x6700", "0x08", SdoAccessType.WriteOnly, SdoDataType.Float);
        public SdoDefinition HoursSdo { get; set; } = new("Elapsed Hours", 5, "0x6700", "0x09", SdoAccessType.WriteOnly, SdoDataType.Float);
        public SdoDefinition ErrorStringSdo { get; set; } = new("Error String", 5, "0x6700", "0x10", SdoAccessType.WriteOnly, SdoDataType.StringAscii);

        public SumitomoSdoDefinitions() { }
    }

    /// <summary>
    /// Cryomech entries use index 0x6900 on node 5 with contiguous subindices 0x01 to 0x11.
    /// SignedShort entries are read as short and Float entries as float, so changing a type here
    /// needs the matching GetData&lt;T&gt; change.
    /// </summary>
    public class CryomechRtuSdoDefinitions
    {
        /// <summary>
        /// Node 5 is used for every entry, and ReadSdo casts the node ID to byte.
        /// </summary>
        public SdoDefinition EnableDisableSdo { get; set; } = new("Enable/Disable", 5, "0x6900", "0x01", SdoAccessType.ReadOnly, SdoDataType.SignedShort);
        public SdoDefinition OperatingStateSdo { get; set; } = new("Operating State", 5, "0x6900", "0x02", SdoAccessType.ReadOnly, SdoDataType.SignedShort);
        public SdoDefinition CompressorRunningSdo { get; set; } = new("Compressor Running", 5, "0x6900", "0x03", SdoAccessType.ReadOnly, SdoDataType.SignedShort);
        public SdoDefinition WarningStateSdo { get; set; } = new("Warning State", 5, "0x6900", "0x04", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition AlarmStateSdo { get; set; } = new("Alarm State", 5, "0x6900", "0x05", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition CoolantInTempSdo { get; set; } = new("Coolant In Temp", 5, "0x6900", "0x06", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition CoolantOutTempSdo { get; set; } = new("Coolant Out Temp", 5, "0x6900", "0x07", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition OilTempSdo { get; set; } = new("Oil Temp", 5, "0x6900", "0x08", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition HeliumTempSdo { get; set; } = new("Helium Temp", 5, "0x6900", "0x09", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition LowPressureSdo { get; set; } = new("Low Pressure", 5, "0x6900", "0x0A", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition LowPressureAverageSdo { get; set; } = new("Low Pressure Avrg", 5, "0x6900", "0x0B", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition HighPressureSdo { get; set; } = new("High Pressure", 5, "0x6900", "0x0C", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition HighPressureAverageSdo { get; set; } = new("High Pressure Avrg", 5, "0x6900", "0x0D", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition DeltaPressureAverageSdo { get; set; } = new("Delta Pressure Avrg", 5, "0x6900", "0x0E", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition MotorCurrentSdo { get; set; } = new("Motor Current", 5, "0x6900", "0x0F", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition HoursSdo { get; set; } = new("Hours of Operation", 5, "0x6900", "0x10", SdoAccessType.ReadOnly, SdoDataType.Float);
        public SdoDefinition ErrorStringSdo { get; set; } = new("Error String", 5, "0x6900", "0x11", SdoAccessType.ReadOnly, SdoDataType.StringAscii);

        public CryomechRtuSdoDefinitions() { }
    }
}
