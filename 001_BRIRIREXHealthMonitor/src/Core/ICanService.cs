using System;
using System.Threading;
using System.Threading.Tasks;
using BRIRIREX.Can;

namespace BRIRIREX.HealthMonitor.Core;

/// <summary>
/// Lightweight abstraction over the CAN transceiver.
/// </summary>
public interface ICanService
{
    /// <summary> True when the CAN transceiver is open. </summary>
    bool IsOpen { get; }

    /// <summary> Human-readable status string. </summary>
    string Status { get; }

    /// <summary> Raised whenever the status changes. </summary>
    event EventHandler? StatusChangedUnsafe;

    /// <summary>
    /// Performs a CANopen SDO upload against <paramref name="nodeId"/>.
    /// </summary>
    Task<SdoReadResult> ReadSdoAsync(byte nodeId, ushort index, byte subIndex, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asynchronously attempts to recover the CAN transceiver connection.
    /// </summary>
    Task RequestRecoveryAsync(CancellationToken cancellationToken = default);
}
