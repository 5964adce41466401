/*
 * Holds one SDO address (node, index, subindex) together with a fixed 256-byte data buffer, of
 * which DataLength counts the bytes in use.
 */
using System.Diagnostics.CodeAnalysis;

namespace BRIRIREX.Can;

[ExcludeFromCodeCoverage]
public class RawSdo
{
    public byte NodeId;
    public ushort Index;
    public byte SubIndex;
    public ushort DataLength;
    public byte[] Data = new byte[256];
    public byte[] ErrorCode = new byte[4];

    public RawSdo()
    {
    }
    public RawSdo(byte nodeId, ushort index, byte subIndex)
    {
        NodeId = nodeId;
        Index = index;
        SubIndex = subIndex;
    }
}
