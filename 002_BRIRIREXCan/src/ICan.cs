using System.Diagnostics.CodeAnalysis;

namespace BRIRIREX.Can;

public interface ICan:IDisposable 
{
    /// <summary>
    /// Creates a CANOpen interface towards the electronic control unit.
    /// </summary>
    void Open();

    /// <summary>
    /// Indicates whether a CANOpen interface is available.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// The argument carries the new IsOpen value.
    /// </summary>
    event EventHandler<bool>? IsOpenChanged;

    /// <summary>
    /// Performs an CANOpen SDO read operation.
    /// </summary>
    /// <param name="nodeId"></param>
    /// <param name="index"></param>
    /// <param name="subIndex"></param>
    /// <returns>The data. When the field data.Error indicates an error, the SDO read operation had an error</returns>
    SdoReadResult ReadSdo(byte nodeId, ushort index, byte subIndex);

    /// <summary>
    /// Clears the CANOpen interface.
    /// </summary>
    void Close();

}
