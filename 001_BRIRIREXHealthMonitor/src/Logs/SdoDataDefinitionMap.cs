/*
 * Pairs a log definition id with the SDO definition it reads.
 */
using BRIRIREX.Can;

namespace BRIRIREX.HealthMonitor.Logs;

public class SdoDataDefinitionMap
{
    public ushort LogDefinitionId { get; set; }
    public SdoDefinition SDO { get; set; }
}
