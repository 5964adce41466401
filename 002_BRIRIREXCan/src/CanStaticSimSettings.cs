/*
 * Options for CanStaticSim. SDOs lists the objects it serves and defaults to an empty array.
 */
namespace BRIRIREX.Can;

public class CanStaticSimSettings
{
    public SdoDefinition[] SDOs { get; set; } = [];
}
