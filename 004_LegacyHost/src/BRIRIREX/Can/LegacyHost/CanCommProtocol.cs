namespace BRIRIREX.Can.LegacyHost;

/// <summary>
/// Protocol constants for the TCP bridge between the STM and the x86 QDCAN host
/// </summary>
internal static class CanCommProtocol
{
    /// <summary>
    /// Client requests to initialize / connect to QDCAN
    /// </summary>
    public const byte CmdOpen = 0x01;

    /// <summary>
    /// Client requests to read an SDO
    /// </summary>
    public const byte CmdReadSdo = 0x02;

    /// <summary>
    /// Client requests to close/release the CAN board
    /// </summary>
    public const byte CmdClose = 0x03;

    /// <summary>
    /// Server response status: success
    /// </summary>
    public const byte ResultOk = 0x00;

    /// <summary>
    /// Server response status: QDCan is not connected/initialized
    /// </summary>
    public const byte ResultQDCanNotOpenException = 0x01;

    /// <summary>
    /// Server response status: QDCan initialization/communication error
    /// </summary>
    public const byte ResultQDCanException = 0x02;

    /// <summary>
    /// Server response status: other server-side error
    /// </summary>
    public const byte ResultException = 0x03;
}
