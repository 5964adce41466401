/*
 * Runs a hosted background service that exposes one QDCAN board to clients over a TCP listener on
 * the loopback address, through native calls. ExecuteAsync accepts connections and starts a
 * separate ServeClientAsync task for each one. That task reads one command byte at a time and
 * passes it to a handler, which reads any payload, runs the board operation under a shared lock,
 * and writes a reply that starts with the command byte and a result byte. All clients share one
 * board handle, so a Close from any client releases the board for all of them. A handle of 0 means
 * not open, and failures are sent back as a result code plus a UTF-8 message.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRIRIREX.Can.LegacyHost;

internal sealed class CanCommTcpServer(Microsoft.Extensions.Logging.ILogger<CanCommTcpServer> logger, IOptions<CanCommTcpServerSettings> options) : BackgroundService
{

    public const int DefaultPort = 45320;

    /// <summary>
    /// Read once when the service is constructed, so a later change to the options does not move
    /// the listener.
    /// </summary>
    private readonly int _port = options.Value.Port;
    /// <summary>
    /// 0 means no board is open. Open sets it through QD_InitBoard, and a failed Open or any Close
    /// sets it back to 0.
    /// </summary>
    private ushort _boardHandle;
    /// <summary>
    /// Client tasks run concurrently, so Open, ReadSdo and Close take turns on the board handle and
    /// the failure log under this lock.
    /// </summary>
    private readonly object _boardLock = new();
    private Microsoft.Extensions.Logging.ILogger<CanCommTcpServer> _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Starting TCP listener at {host}:{port}", IPAddress.Loopback, _port);
        // Bound to loopback only, so only processes on the same machine can connect.
        var listener = new TcpListener(IPAddress.Loopback, _port);
        listener.Start();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // When ct is cancelled this throws OperationCanceledException, which the catch
                    // below turns into leaving the loop.
                    var client = await listener.AcceptTcpClientAsync(ct);
                    _logger.LogInformation("Accepting client, starting client task");
                    // The client task is not awaited, so accepting continues right away and
                    // several clients are served at the same time.
                    _ = Task.Run(() => ServeClientAsync(client, ct), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // ignore and keep accepting
                }
            }
        }
        finally
        {
            // Only stops accepting new connections; client tasks already running go on until ct is
            // cancelled or their peer disconnects.
            listener.Stop();
            _logger.LogInformation("Listener stopped");
        }
    }

    /// <summary>
    /// Keyed by node, index and subindex, this holds the last failure message so that a repeatedly
    /// failing SDO is logged only when its message changes. It is touched only inside ReadSdo,
    /// under _boardLock, because Dictionary is not safe for concurrent use.
    /// </summary>
    private readonly Dictionary<(byte nodeId, ushort index, byte subIndex), string> _sdoLastErrorMessage = [];

    private async Task ServeClientAsync(TcpClient client, CancellationToken ct)
    {
        await Task.Yield();
        using (client)
        {
            var stream = client.GetStream();
            // leaveOpen keeps the network stream alive when the reader and writer are disposed;
            // the stream goes away with the client in the outer using.
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var cmdBuf = new byte[1];
                    // The command byte is read asynchronously so cancellation can interrupt the
                    // wait, but the ReadSdo payload is then read synchronously through the
                    // BinaryReader. A result of 0 means the peer closed the connection.
                    var n = await stream.ReadAsync(cmdBuf.AsMemory(0, 1), ct);
                    if (n == 0)
                    {
                        // connection closed
                        throw new EndOfStreamException();
                    }

                    switch (cmdBuf[0])
                    {
                        case CanCommProtocol.CmdOpen:
                            HandleOpen(writer);
                            break;
                        case CanCommProtocol.CmdReadSdo:
                            HandleReadSdo(reader, writer);
                            break;
                        case CanCommProtocol.CmdClose:
                            HandleClose(writer);
                            break;
                        default:
                            // An unknown byte gets no reply, and the next byte is read as a new
                            // command.
                            continue; // unknown command
                    }
                }
            }
            catch (EndOfStreamException ex)
            {
                // The BinaryReader calls in HandleReadSdo also throw EndOfStreamException when a
                // payload is cut short, so that case ends here too.
                if (!client.Connected)
                {
                    _logger.LogInformation("Socket closed by client");
                }
                else
                {
                    _logger.LogWarning(ex, "Client reader end of stream exception");
                }
            }
            catch (IOException ex)
            {
                // Socket errors while reading or writing replies end this client's loop as well.
                _logger.LogWarning(ex, "Client reader I/O exception");
            }
        }
        _logger.LogInformation("Client reader stopped");
    }

    private void HandleOpen(BinaryWriter writer)
    {
        _logger.LogInformation("Handling Open request");
        try
        {
            // Only the board operation runs inside the lock; the reply is written outside it, so
            // one slow client does not hold up the others.
            lock (_boardLock) Open();
            writer.Write(CanCommProtocol.CmdOpen);
            writer.Write(CanCommProtocol.ResultOk);
            writer.Flush();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Open request");
            WriteError(writer, CanCommProtocol.CmdOpen, ex);
        }
        _logger.LogInformation("Open request completed");
    }

    private void Open()
    {
        // A repeated Open from any client succeeds without initializing the board again.
        if (_boardHandle != 0)
        {
            _logger.LogInformation("Board already open, handle is not 0");
            // already open
            return;
        }

        _logger.LogInformation("Initializing board");
        // The field is passed by ref, so the native call stores the new handle in it directly.
        short rc = CanCommNativeMethods.QD_InitBoard(ref _boardHandle, 0, 0, 0, 0);
        if (rc != CanCommReturnCode.R_OK.Value)
        {
            var returnCode = CanCommReturnCode.FromShort(rc);
            _logger.LogError("QD_InitBoard failed: {@rc}", returnCode);
            _boardHandle = 0;
            throw new QDCanException($"Board initialization failed. Code: {returnCode.Value} - {returnCode.Description}");
        }

        _logger.LogInformation("Initializing interface");
        // If this second step fails, the board is released and the handle is cleared, so a later
        // Open initializes from scratch instead of seeing a nonzero handle and returning early.
        rc = CanCommNativeMethods.QD_InitInterface(_boardHandle, CanCommNativeMethods.COP_k_BAUD_CIA, CanCommNativeMethods.COP_k_1000_KB);
        if (rc != CanCommReturnCode.R_OK.Value)
        {
            var returnCode = CanCommReturnCode.FromShort(rc);
            _logger.LogError("QD_InitInterface failed, releasing board: {@rc}", returnCode);
            CanCommNativeMethods.QD_ReleaseBoard(_boardHandle);
            _boardHandle = 0;
            throw new QDCanException($"Interface initialization failed. Code: {returnCode.Value} - {returnCode.Description}");
        }
        _logger.LogInformation("Successfully opened QDCan");
    }

    private void HandleReadSdo(BinaryReader reader, BinaryWriter writer)
    {
        // payload: byte nodeId, ushort index, byte subIndex
        var nodeId = reader.ReadByte();
        // BinaryReader reads little-endian. For example, payload bytes 05 00 10 01 give node 5,
        // index 0x1000 and subindex 1.
        var index = reader.ReadUInt16();
        var subIndex = reader.ReadByte();

        _logger.LogDebug("Handling ReadSdo, Node {nodeId}, Index {index}, SubIndex {subIndex}", nodeId, index, subIndex);

        try
        {
            byte[] data;
            uint errorCode;
            lock (_boardLock) (data, errorCode) = ReadSdo(nodeId, index, subIndex);

            writer.Write(CanCommProtocol.CmdReadSdo);
            writer.Write(CanCommProtocol.ResultOk);
            // Success reply: command, ResultOk, ushort length, the data bytes, then the 4-byte
            // error code. Two data bytes make a reply of 2+2+2+4 = 10 bytes.
            writer.Write((ushort)data.Length);
            writer.Write(data);
            writer.Write(errorCode);
            writer.Flush();
        }
        catch (Exception ex)
        {
            // Failures are not logged here because ReadSdo already logs them, once per change of
            // message.
            WriteError(writer, CanCommProtocol.CmdReadSdo, ex);
        }
    }

    private (byte[] data, uint errorCode) ReadSdo(byte nodeId, ushort index, byte subIndex)
    {
        if (_boardHandle == 0)
        {
            // not open
            _logger.LogWarning("Reading SDO when CAN is not open.");
            throw new QDCanNotOpenException("CAN is not open.");
        }

        ushort length = 0;
        // The native call reports in length how many bytes it wrote into this buffer.
        byte[] data = new byte[256];

        byte[] errorCodeData = new byte[4];

        _logger.LogDebug("Calling QD_ReadSDO");
        var rc = CanCommNativeMethods.QD_ReadSDO(_boardHandle, nodeId, CanCommNativeMethods.CC_SDO_Num, index, subIndex, ref length, data, errorCodeData);
        // Decoded in machine byte order and returned even when the read succeeds.
        uint errorCode = BitConverter.ToUInt32(errorCodeData);
        if (rc != CanCommReturnCode.R_OK.Value)
        {
            var returnCode = CanCommReturnCode.FromShort(rc);

            var key = (nodeId, index, subIndex);
            var message = $"Read SDO failed: Return code 0x{returnCode.Value:X8} \"{returnCode.Description}\": Error code 0x{errorCode:X8}";
            // Polling the same failing SDO with unchanged codes logs once; a different return code
            // or error code logs again.
            if (!_sdoLastErrorMessage.TryGetValue(key, out var lastMsg) || lastMsg != message)
            {
                _logger.LogError("Read SDO failed: Return code 0x{returnCode:X8} \"{returnCodeDescription}\": Error code 0x{errorCode:X8}", returnCode.Value, returnCode.Description, errorCode);
                _sdoLastErrorMessage[key] = message;
            }

            // In most cases this means CAN is not open
            if (returnCode.Value == CanCommReturnCode.R_INVHNDL.Value ||
                returnCode.Value == CanCommReturnCode.R_IFERROR.Value ||
                returnCode.Value == CanCommReturnCode.R_DISABLED.Value ||
                returnCode.Value == CanCommReturnCode.R_NORESP.Value ||
                returnCode.Value == CanCommReturnCode.R_COMMERR.Value)
            {
                // WriteError sends this as result 0x01, and the QDCanException below as 0x02. The
                // board handle is left unchanged.
                throw new QDCanNotOpenException($"Code = {returnCode.Value} - {returnCode.Description}");
            }

            throw new QDCanException($"Return code 0x{returnCode.Value:X8} \"{returnCode.Description}\": Error code 0x{errorCode:X8}");
        }

        // Remove returns true only if a failure was recorded for this key, so recovery is logged
        // once per failure streak.
        if (_sdoLastErrorMessage.Remove((nodeId, index, subIndex)))
        {
            _logger.LogInformation("SDO recovered: Node {nodeId}, Index 0x{index:X4}, SubIndex {subIndex}", nodeId, index, subIndex);
        }

        _logger.LogDebug("Read {length} bytes: {@data}, CANopen error code: 0x{errorCode:X8}", length, data, errorCode);
        // The range copy trims the 256-byte buffer to the length the native call reported.
        return (data[0..length], errorCode);
    }

    private void HandleClose(BinaryWriter writer)
    {
        _logger.LogInformation("Handling Close request");
        try
        {
            lock (_boardLock) Close();
            writer.Write(CanCommProtocol.CmdClose);
            writer.Write(CanCommProtocol.ResultOk);
            writer.Flush();
            _logger.LogInformation("Close request completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling Close request");
            WriteError(writer, CanCommProtocol.CmdClose, ex);
        }
    }

    /// <summary>
    /// Clearing the handle in finally means that even if the release throws, the server treats the
    /// board as closed and the next Open initializes it again.
    /// </summary>
    private void Close()
    {
        if (_boardHandle == 0)
        {
            // already closed
            _logger.LogInformation("Board handle is 0, already closed.");
            return;
        }
        try
        {
            _logger.LogDebug("Calling QD_ReleaseBoard");
            CanCommNativeMethods.QD_ReleaseBoard(_boardHandle);
            _logger.LogDebug("QD_ReleaseBoard succeeded");
        }
        finally
        {
            _boardHandle = 0;
        }
    }

    private static void WriteError(BinaryWriter writer, byte cmd, Exception ex)
    {
        // The reply carries only these three codes; any other exception type, including I/O
        // errors, becomes ResultException.
        byte errorCode = ex switch
        {
            QDCanNotOpenException => CanCommProtocol.ResultQDCanNotOpenException,
            QDCanException => CanCommProtocol.ResultQDCanException,
            _ => CanCommProtocol.ResultException
        };

        var messageBytes = Encoding.UTF8.GetBytes(ex.Message);
        writer.Write(cmd);
        writer.Write(errorCode);
        // The length is the UTF-8 byte count, not the character count. "CAN is not open." is 16
        // bytes, giving 02 01 10 00 followed by the message. Error replies carry no CANopen error
        // code field.
        writer.Write((ushort)messageBytes.Length);
        writer.Write(messageBytes);
        writer.Flush();
    }

}
