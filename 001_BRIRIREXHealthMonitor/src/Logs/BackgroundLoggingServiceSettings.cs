using BRIRIREX.BackgroundLogging;
using System;
using System.Collections.Generic;
using System.Linq;
#nullable disable
namespace BRIRIREX.HealthMonitor.Logs
{
    /// <summary>
    /// Definitions for Sumitomo F70 compressor data.
    /// </summary>
    public sealed class SumitomoF70Definitions
    {
        /// <summary>
        /// The log definition ID for the Sumitomo F70 temperature 1.
        /// </summary>
        public ushort Temperature1 { get; set; }

        /// <summary>
        /// The log definition ID for the Sumitomo F70 temperature 2.
        /// </summary>
        public ushort Temperature2 { get; set; }

        /// <summary>
        /// The log definition ID for the Sumitomo F70 temperature 3.
        /// </summary>
        public ushort Temperature3 { get; set; }

        /// <summary>
        /// The log definition ID for the Sumitomo F70 temperature 4.
        /// </summary>
        public ushort Temperature4 { get; set; }

        /// <summary>
        /// The log definition ID for the Sumitomo F70 pressure 1.
        /// </summary>
        public ushort Pressure1 { get; set; }

        /// <summary>
        /// The log definition ID for the Sumitomo F70 pressure 2.
        /// </summary>
        public ushort Pressure2 { get; set; }

        /// <summary>
        /// The log definition ID for the Sumitomo F70 status.
        /// </summary>
        public ushort Status { get; set; }

        /// <summary>
        /// The log definition ID for the Sumitomo F70 version.
        /// </summary>
        public ushort Version { get; set; }

        /// <summary>
        /// Returns a list of all log definition IDs used by the Sumitomo F70 compressor data definitions.
        /// </summary>
        public IReadOnlyList<ushort> GetAllIds()
        {
            // The list holds one entry per property and is not deduplicated, so two properties set
            // to the same ID appear twice. The service only tests it with Contains, so duplicates
            // have no effect there.
            return new List<ushort> { Temperature1, Temperature2, Temperature3, Temperature4, Pressure1, Pressure2, Status, Version };
        }
    }

    /// <summary>
    /// Definitions for Cryomech RTU
    /// </summary>
    public sealed class CryomechRtuDefinitions
    {
        /// <summary>
        /// Each property below is a log definition ID for one Cryomech RTU value. An ID not set in
        /// configuration stays 0.
        /// </summary>
        public ushort EnableDisable { get; set; }
        public ushort OperatingState { get; set; }
        public ushort CompressorRunning { get; set; }
        public ushort WarningState { get; set; }
        public ushort AlarmState { get; set; }
        public ushort CoolantInTemp { get; set; }
        public ushort CoolantOutTemp { get; set; }
        public ushort OilTemp { get; set; }
        public ushort HeliumTemp { get; set; }
        public ushort LowPressure { get; set; }
        public ushort LowPressureAverage { get; set; }
        public ushort HighPressure { get; set; }
        public ushort HighPressureAverage { get; set; }
        public ushort DeltaPressureAverage { get; set; }
        public ushort MotorCurrent { get; set; }

        /// <summary>
        /// Returns a list of all log definition IDs used by the Cryomech RTU compressor data definitions.
        /// </summary>
        public IReadOnlyList<ushort> GetAllIds()
        {
            // Every property is listed so its ID is reserved against SDO mappings. A property
            // added to the class but not to this list leaves its ID open to an SDO mapping.
            return new List<ushort> {
                EnableDisable,
                OperatingState,
                CompressorRunning,
                WarningState,
                AlarmState,
                CoolantInTemp,
                CoolantOutTemp,
                OilTemp,
                HeliumTemp,
                LowPressure,
                LowPressureAverage,
                HighPressure,
                HighPressureAverage,
                DeltaPressureAverage,
                MotorCurrent,
            };
        }
    }

    /// <summary>
    /// Definitions for compressor data types.
    /// </summary>
    public sealed class CompressorDefinitions
    {
        /// <summary>
        /// The log definition ID for the compressor status.
        /// </summary>
        public ushort Status { get; set; }

        /// <summary>
        /// The log definition ID for the compressor error code.
        /// </summary>
        public ushort ErrorCode { get; set; }

        /// <summary>
        /// The log definition ID for the type of compressor.
        /// </summary>
        public ushort CompressorType { get; set; }

        /// <summary>
        /// Elapsed hours
        /// </summary>
        public ushort ElapsedHours { get; set; }


        /// <summary>
        /// The log definition ID for the compressor error string.
        /// </summary>
        public ushort ErrorString { get; set; }

        /// <summary>
        /// Returns a list of all log definition IDs used by the compressor data definitions,
        /// including the Sumitomo F70 and Cryomech RTU specific ones.
        /// </summary>
        public IReadOnlyList<ushort> GetAllIds()
        {
            // ErrorString and the IDs of both compressor models are included whether or not that
            // model is connected, so none of them can be used for an SDO mapping. A fully unset
            // section yields 28 entries, all 0: 5 here, 8 for SumitomoF70 and 15 for CryomechRtu.
            var list = new List<ushort> { Status, ErrorCode, CompressorType, ElapsedHours, ErrorString };
            list.AddRange(SumitomoF70.GetAllIds());
            list.AddRange(CryomechRtu.GetAllIds());
            return list;
        }

        /// <summary>
        /// Sumitomo F70 specific definitions
        /// </summary>
        public SumitomoF70Definitions SumitomoF70 { get; set; } = new SumitomoF70Definitions();

        /// <summary>
        /// Cryomech RTU specific definitions
        /// </summary>
        public CryomechRtuDefinitions CryomechRtu { get; set; } = new CryomechRtuDefinitions();
    }

    /// <summary>
    /// Background logging service settings. This class is used to configure the background logging service, 
    /// which is responsible for periodically capturing and logging data from the CAN bus and compressor based on the defined 
    /// data definitions.
    /// </summary>
    public sealed class BackgroundLoggingServiceSettings
    {
        /// <summary>
        /// Interval in milliseconds at which the background logging service should capture and log data frames. 
        /// This determines how frequently the service reads the SDOs and logs the data to the background storage.
        /// </summary>
        public int Interval { get; set; } = 20000;

        /// <summary>
        /// Array of SDO definition maps that the background logging service should monitor. 
        /// Each map contains the details of an SDO to be read and logged at the specified interval.
        /// </summary>
        public SdoDataDefinitionMap[] SDOs { get; set; } = Array.Empty<SdoDataDefinitionMap>();

        /// <summary>
        /// Array of log data definitions that the background logging service should log.
        /// </summary>
        public LogDataDefinition[] LogDataDefinitions { get; set; } = Array.Empty<LogDataDefinition>();

        /// <summary>
        /// Set of definitions for the compressor data, including the log definition Ids
        /// </summary>
        public CompressorDefinitions CompressorDataDefinitions { get; set; } = new CompressorDefinitions();
    }
}
