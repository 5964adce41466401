/*
 * Links a column label to the Id and type used to parse it.
 */
namespace BRIRIREX.BackgroundLogging;

public class LogDataDefinition
{
    public string Name { get; set; } = string.Empty;

    public ushort Id { get; set; }

    public LogDataDefinitionType DataType { get; set; }
}
