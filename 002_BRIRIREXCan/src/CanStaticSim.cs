/*
 * Implements ICan entirely in memory: it never touches a bus, and it answers SDO reads from a list
 * built once from configured definitions. The constructor turns each definition into a LogicalSdo
 * and fills it with a fixed sample value chosen by its data type. Open and Close only flip a flag
 * and raise IsOpenChanged. ReadSdo works only after Open and returns a copy of the stored bytes.
 * Node management calls are accepted and ignored.
 */
using Microsoft.Extensions.Options;

namespace BRIRIREX.Can;

public class CanStaticSim : ICan
{
    private List<LogicalSdo> _sdoList;
    private bool _isOpen;

    public CanStaticSim(IOptions<CanStaticSimSettings> settings)
    {
        _sdoList = [];
        foreach (var sdoSettings in settings.Value.SDOs)
        {
            var sdo = LogicalSdo.FromSdoSetting(sdoSettings);
            // Any data type outside these cases throws, so one bad definition aborts construction
            // of the whole simulator.
            switch (sdo.DataType)
            {
                case SdoDataType.Unsigned8:
                    sdo.SetData((byte)111);
                    break;
                case SdoDataType.Signed8:
                    sdo.SetData((sbyte)-111);
                    break;
                case SdoDataType.Unsigned16:
                    sdo.SetData((ushort)111);
                    break;
                case SdoDataType.Signed16:
                    sdo.SetData((short)-111);
                    break;
                case SdoDataType.Unsigned32:
                    sdo.SetData((uint)111);
                    break;
                case SdoDataType.Signed32:
                    // The untyped literal -111 is an int, which selects the 32-bit signed
                    // overload.
                    sdo.SetData(-111);
                    break;
                case SdoDataType.Unsigned64:
                    sdo.SetData(111uL);
                    break;
                case SdoDataType.Signed64:
                    sdo.SetData(-111L);
                    break;
                case SdoDataType.Float32:
                    sdo.SetData(276.3f);
                    break;
                case SdoDataType.Float64:
                    sdo.SetData(276.3);
                    break;
                case SdoDataType.String:
                    sdo.SetData("A test string");
                    break;
                case SdoDataType.Binary:
                    sdo.SetData(new byte[] { 1, 2, 3, 4, 5 });
                    break;
                default:
                    throw new Exception("Invalid data type");
            }

            _sdoList.Add(sdo);
        }
    }

    public bool IsOpen => _isOpen;
    /// <summary>
    /// Raised on every Open or Close call, even when the state does not actually change.
    /// </summary>
    public event EventHandler<bool>? IsOpenChanged;
    
    public void Open()
    {
        _isOpen = true;
        IsOpenChanged?.Invoke(this, true);
    }
    /// <summary>
    /// No effect: the served nodes come only from the configured SDO list.
    /// </summary>
    public void AddNode(byte nodeId, ushort profil, ushort devType, ushort guardtime, ushort lifetime)
    {
        
    }
    public void DeleteNode(byte nodeId)
    {
        
    }

    public void Close()
    {
        _isOpen = false;
        IsOpenChanged?.Invoke(this, false);
    }
    
    /// <summary>
    /// Disposing closes, so subscribers receive a false IsOpenChanged notification.
    /// </summary>
    public void Dispose()
    {
        Close();
    }
    
    public SdoReadResult ReadSdo(byte nodeId, UInt16 index, byte subIndex)
    {
        // Reads before Open fail with a plain Exception, not a CAN-specific type.
        if (!_isOpen)
        {
            throw new Exception("CAN is not open");
        }
        // Matches on node, index and subindex together. If the settings repeat a key, only the
        // first entry is ever read.
        var sdo = _sdoList.Find(s => s.NodeId == nodeId && s.Index == index && s.SubIndex == subIndex);
        if (sdo == null)
        {
            throw new Exception($"SDO not found for NodeId={nodeId}, Index={index}, SubIndex={subIndex}");
        }

        // The caller receives a copy of the first DataLength bytes, so changing it leaves the
        // stored SDO untouched.
        var result = new byte[sdo.DataLength];
        Array.Copy(sdo.Data, result, sdo.DataLength);
        return new SdoReadResult(result, 0);
    }

}
