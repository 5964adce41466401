/*
 * Describes one configured SDO, keeping index and subindex as hexadecimal text that becomes
 * numeric only when IndexValue or SubIndexValue is read.
 */
namespace BRIRIREX.Can;

public class SdoDefinition
{
    /// <summary>
    /// SDO name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// SDO Index in hexadecimal format
    /// </summary>
    public string Index { get; set; } = string.Empty;

    /// <summary>
    /// SDO Subindex in hexadecimal format
    /// </summary>
    public string SubIndex { get; set; } = string.Empty;

    public byte Node { get; set; }
    public SdoAccessType AccessType { get; set; }
    public SdoDataType DataType { get; set; }

    public ushort IndexValue
    {
        get
        {
            // Parsed in base 16 on every read, so "2000" gives 8192; malformed or too-large text
            // throws here, not in the constructor.
            return Convert.ToUInt16(Index, 16);
        }
    }
    public byte SubIndexValue
    {
        get
        {
            // Same parsing for one byte: "1A" gives 26.
            return Convert.ToByte(SubIndex, 16);
        }
    }

    public SdoDefinition(string name, byte node, string index, string subIndex, SdoAccessType accessType, SdoDataType dataType)
    {
        Name = name;
        Node = node;
        Index = index;
        SubIndex = subIndex;
        AccessType = accessType;
        DataType = dataType;
    }
}
