using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BRIRIREX.Can;

/// <summary>
/// Commands to the host go one at a time. A background reader thread parses each response and hands
/// it to the single pending request, and the calling thread blocks until it arrives or times out.
/// </summary>
public sealed class LegacyCanCommClient : ICan
{
    /// <summary>
    /// Specifies whether the host process is started.
    /// </summary>
    private bool _startHostProcess = true;

    /// <summary>
    /// Controls whether the hosting process is always closed.
    /// </summary>
    private bool _alwaysCloseHost = true;

    /// <summary>
    /// Timeout in millisecond.
    /// </summary>
    private int _sendCommandTimeout = 2000;

    /// <summary>
    /// Overall time the client keeps trying to reach the host.
    /// </summary>
    private int _connectTimeoutMs = 10000;

    /// <summary>
    /// Delay between individual connection attempts while the host is still starting up.
    /// </summary>
    private int _connectRetryDelayMs = 100;

    /// <summary>
    /// Timeout for a single connection attempt while retrying.
    /// </summary>
    private int _connectAttemptTimeoutMs = 2000;

    /// <summary>
    /// Guards _pending and writes to the socket. The reader thread takes the same lock to deliver a
    /// result, so a response cannot be delivered to a request before that request is registered.
    /// </summary>
    private readonly object _sendLock = new();          // serializing commands to the host
    private TcpClient? _tcp;
    private BinaryReader? _reader;
    private BinaryWriter? _writer;
    private Thread? _readerThread;
    /// <summary>
    /// Only one request is outstanding at a time. A response that arrives while this is null, for
    /// example after a timeout, is dropped.
    /// </summary>
    private PendingResponse? _pending;
    private volatile bool _disposed;

    private ILogger<LegacyCanCommClient> _logger;
    private string? _hostExePath;
    private Process? _hostProcess;
    /// <summary>
    /// True only when this client started the process. It decides whether Close cancels the output
    /// reads and disposes the Process object.
    /// </summary>
    private bool _ownsHostProcess;
    private string _host;
    private int _port;

    public event EventHandler<bool>? IsOpenChanged;
    private bool _isOpen = false;
    public bool IsOpen
    {
        get => _isOpen;
        private set
        {
            // The event fires only on an actual change, with the new value as argument.
            if (value == _isOpen)
                return;
            _isOpen = value;
            IsOpenChanged?.Invoke(this, value);
        }
    }


    public LegacyCanCommClient(ILogger<LegacyCanCommClient> logger, IOptions<LegacyCanCommClientSettings> settings)
    {
        _logger = logger;
        _host = settings.Value.Host;
        _port = settings.Value.Port;
        _hostExePath = settings.Value.HostExe;
        _startHostProcess = settings.Value.StartHostProcess;
        _alwaysCloseHost = settings.Value.AlwaysCloseHost;
        _sendCommandTimeout = settings.Value.SendCommandTimeoutMs;
        _connectTimeoutMs = settings.Value.ConnectTimeoutMs;
        _connectRetryDelayMs = settings.Value.ConnectRetryDelayMs;
        _connectAttemptTimeoutMs = settings.Value.ConnectAttemptTimeoutMs;
    }

    /// <summary>
    /// Resolve the host exe path. Relative paths are resolved against the application
    /// base directory rather than the current working directory.
    /// </summary>
    private static string? ResolveHostExePath(string? hostExePath)
    {
        // Null or whitespace is passed back unchanged; the only caller checks for that before
        // calling.
        if (string.IsNullOrWhiteSpace(hostExePath))
            return hostExePath;

        if (Path.IsPathRooted(hostExePath))
            return Path.GetFullPath(hostExePath);

        // The path is resolved against the application folder, so "..\\Host.exe" with base
        // "C:\\app\\bin\\" gives "C:\\app\\Host.exe".
        return Path.GetFullPath(hostExePath, AppContext.BaseDirectory);
    }

    private void EnsureHostProcessStarted()
    {
        try
        {
            if (!string.IsNullOrEmpty(_hostExePath))
            {
                // A new lookup or start happens only when there is no process yet or the last one
                // has exited.
                if (_hostProcess == null || _hostProcess.HasExited)
                {
                    var fullHostExePath = ResolveHostExePath(_hostExePath)!;

                    // Check whether the host was started outside this client (e.g. by another
                    // client since the "always close" option was introduced) and reuse it
                    // instead of starting a second instance that collides on the CAN interface.
                    var hostProcessName = Path.GetFileNameWithoutExtension(fullHostExePath);
                    Process? existingHostProcess = null;
                    // Matching by full path as well as by name keeps a same-named exe from another
                    // folder from being reused.
                    foreach (var candidate in Process.GetProcessesByName(hostProcessName))
                    {
                        try
                        {
                            // MainModule can throw for processes this one may not inspect; the
                            // catch skips those candidates.
                            var candidatePath = candidate.MainModule?.FileName;
                            if (candidatePath != null
                                && string.Equals(Path.GetFullPath(candidatePath), fullHostExePath, StringComparison.OrdinalIgnoreCase))
                            {
                                existingHostProcess = candidate;
                                break;
                            }
                        }
                        catch
                        {
                            // Process no longer accessible; ignore.
                        }
                    }

                    // HasExited is checked again because the candidate may have ended since it was
                    // enumerated.
                    if (existingHostProcess != null && !existingHostProcess.HasExited)
                    {
                        _logger.LogInformation("Host exe already running (pid {pid}), not starting new process", existingHostProcess.Id);
                        _hostProcess = existingHostProcess;
                        // We just attach to it, we do not own/close it
                        _ownsHostProcess = false;
                        return;
                    }

                    _logger.LogInformation("Starting host exe {path}", fullHostExePath);
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = fullHostExePath,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        // Run the host from its own folder so relative resources and
                        // native dependencies are resolved next to the executable.
                        WorkingDirectory = Path.GetDirectoryName(fullHostExePath)!
                    };

                    var process = new Process
                    {
                        StartInfo = startInfo,
                        EnableRaisingEvents = true
                    };

                    // Handlers are attached before Start. Draining both redirected pipes keeps the
                    // host from blocking on a full pipe.
                    process.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            _logger.LogDebug("Host: {line}", e.Data);
                        }
                    };

                    process.ErrorDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            _logger.LogError("Host ERR: {line}", e.Data);
                        }
                    };

                    process.Start();
                    // Async line reads must begin after Start and need the redirect flags set
                    // above.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    _hostProcess = process;
                    // We started this process and should close it when done if configured
                    _ownsHostProcess = true;
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is rethrown so Connect and Open fail. _hostProcess is left unchanged.
            _logger.LogWarning(ex, "Failed to start host exe '{path}'", _hostExePath);
            throw;
        }
    }

    private void Connect()
    {
        // Per design: if enabled, always start the host process first.
        if (_startHostProcess)
        {
            _logger.LogInformation("Ensuring CAN host is running");
            EnsureHostProcessStarted();
        }
        else
        {
            _logger.LogInformation("Bypassing start of CAN host");
        }

        try
        {
            _logger.LogInformation("Connecting to host {host}:{port}", _host, _port);

            // The host may still be coming up, so keep trying until it accepts
            // the connection or the connect timeout elapses.
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                // A fresh TcpClient is used for each attempt, and a failed one is disposed before
                // retrying.
                var candidate = new TcpClient();
                try
                {
                    _logger.LogInformation("Attempting connection");
                    // This bounds a single attempt. The overall limit is checked only after a
                    // failure, so the total can overrun by up to one attempt plus one delay: 10000
                    // + 2000 + 100 ms gives about 12100 ms.
                    using var attemptCancellation = new CancellationTokenSource(_connectAttemptTimeoutMs);
                    candidate.ConnectAsync(_host, _port, attemptCancellation.Token).AsTask().GetAwaiter().GetResult();
                    _tcp = candidate;
                    _logger.LogInformation("Connected");
                    break;
                }
                catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                {
                    candidate.Dispose();

                    // If we exit due to an underlying error, throw that instead
                    if (_ownsHostProcess && (_hostProcess?.HasExited ?? false))
                    {
                        throw new InvalidOperationException(
                            $"Host process exited before the connection to {_host}:{_port} could be established.", ex);
                    }

                    if (stopwatch.ElapsedMilliseconds >= _connectTimeoutMs)
                    {
                        throw new TimeoutException(
                            $"Could not connect to host {_host}:{_port} within {_connectTimeoutMs} ms " +
                            $"(waited {stopwatch.ElapsedMilliseconds} ms).", ex);
                    }

                    _logger.LogInformation("Host not accepting connections yet ({error}), retrying in {delay} ms",
                        (ex as SocketException)?.SocketErrorCode.ToString() ?? "attempt timed out",
                        _connectRetryDelayMs);
                    Thread.Sleep(_connectRetryDelayMs);
                }
            }

            // leaveOpen keeps the stream alive when the reader or writer is disposed. Closing the
            // TcpClient in ReleaseConnection is what closes it.
            var stream = _tcp.GetStream();
            _reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            _writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not connect to host");
            // Resets _tcp to null, so the next Open tries Connect again.
            ReleaseConnection();
            throw;
        }

        // The reader thread starts only after the reader exists. Background means it does not keep
        // the process alive.
        _readerThread = new Thread(ReaderLoop)
        {
            IsBackground = true,
            Name = "LegacyCanCommClient.Reader"
        };

        _logger.LogInformation("Starting reader thread");
        _readerThread.Start();
    }


    public void Open()
    {
        _logger.LogInformation("Opening");

        // The connection is made lazily. After ReleaseConnection, _tcp is null, so Open
        // reconnects.
        if (_tcp == null)
        {
            _logger.LogInformation("TCP not connected, connecting now");
            Connect();
        }

        _logger.LogDebug("Sending Open command");
        var response = SendCommand(w => w.Write(Protocol.CmdOpen));
        var success = response.ResultCode == Protocol.ResultOk;
        // IsOpen is updated before ThrowIfError, so a failed open is visible as false when the
        // exception is thrown.
        IsOpen = success;
        _logger.LogInformation("Open result {r}", success ? "success" : "failed");
        ThrowIfError(response);
    }

    /// <summary>
    /// Each response starts with a command byte and a result byte. A non-OK result is followed by a
    /// UInt16 length and a UTF-8 message. The loop ends when the socket closes, because the read
    /// then fails.
    /// </summary>
    private void ReaderLoop()
    {
        try
        {
            while (!_disposed)
            {
                var command = _reader!.ReadByte();
                var resultCode = _reader.ReadByte();

                byte[]? payload = null;
                uint errorCode = 0;

                // An OK response to any command except ReadSdo has no body. A new command with a
                // body needs a branch here, or the stream loses its framing.
                if (resultCode == Protocol.ResultOk)
                {
                    if (command == Protocol.CmdReadSdo)
                    {
                        (payload, errorCode) = ReadSdoResponsePayload();
                    }
                }
                else
                {
                    var dataLength = _reader.ReadUInt16();
                    payload = _reader.ReadBytes(dataLength);
                }

                // With no request pending, the parsed response is discarded.
                lock (_sendLock)
                {
                    var pending = _pending;
                    if (pending != null)
                    {
                        pending.ResultCode = resultCode;
                        pending.Payload = payload;
                        pending.ErrorCode = errorCode;
                        pending.Ready.Set();
                    }
                }
            }
        }
        catch (EndOfStreamException)
        {
            // Host closed the connection.
        }
        catch (IOException)
        {
            // Socket was closed (explicitly or by the host).
        }
        catch (Exception ex) when (ex is ObjectDisposedException or NullReferenceException)
        {
            // ReleaseConnection disposed or cleared the reader while this thread was reading.
        }
        finally
        {
            // This wakes any waiting sender with Faulted set, so it fails at once instead of
            // waiting for the command timeout. A response already delivered stays delivered.
            lock (_sendLock)
            {
                var pending = _pending;
                if (pending != null && !pending.Ready.IsSet)
                {
                    pending.Faulted = true;
                    pending.Ready.Set();
                }
            }
        }
    }

    /// <summary>
    /// Read may return fewer bytes than asked for, so the loop continues until count bytes arrive.
    /// A zero-byte read means the stream has ended.
    /// </summary>
    private byte[] ReadExact(int count)
    {
        var buffer = new byte[count];
        var offset = 0;
        while (offset < count)
        {
            var read = _reader!.Read(buffer, offset, count - offset);
            if (read == 0)
                throw new EndOfStreamException();
            offset += read;
        }
        return buffer;
    }

    private (byte[]? Payload, uint ErrorCode) ReadSdoResponsePayload()
    {
        // The body is a UInt16 length, that many data bytes, then a UInt32 SDO error code, all
        // little-endian through BinaryReader. A length of 0 gives an empty array, never null.
        var dataLength = _reader!.ReadUInt16();
        var payload = dataLength > 0 ? ReadExact(dataLength) : Array.Empty<byte>();
        var errorCode = _reader!.ReadUInt32();
        return (payload, errorCode);
    }

    private PendingResponse SendCommand(Action<BinaryWriter> write)
    {
        // If the connection is gone, its state is cleared so the next Open reconnects.
        if (_tcp == null || !_tcp.Connected)
        {
            ReleaseConnection();
            throw new QDCanNotOpenException("Not connected to host.");
        }
        if (_writer == null)
        {
            ReleaseConnection();
            throw new QDCanNotOpenException("Not connected to host.");
        }

        var pending = new PendingResponse();

        try
        {
            // _pending is set before the bytes are written, so the reader cannot parse the reply
            // before a slot is there for it.
            lock (_sendLock)
            {
                _pending = pending;
                write(_writer);
                _writer.Flush();
            }
        }
        catch (Exception ex)
        {
            _pending = null;
            IsOpen = false;
            throw new QDCanNotOpenException("Failed to send command to host: " + ex.Message);
        }

        // The wait happens outside _sendLock; otherwise the reader thread could not take the lock
        // to deliver the result.
        if (!pending.Ready.Wait(_sendCommandTimeout))
        {
            _pending = null;
            // The late response would reach the next request on this connection, so the
            // connection is dropped and the next Open connects anew.
            ReleaseConnection();
            throw new QDCanNotOpenException("Send command timed out.");
        }

        _pending = null;

        // Faulted is set by the reader thread when the connection ended while this request was
        // waiting.
        if (pending.Faulted)
        {
            IsOpen = false;
            throw new QDCanNotOpenException("Connection to host was lost.");
        }

        return pending;
    }

    /// <summary>
    /// Result code 0x01 and 0x02 map to the matching exception types, and any other non-OK code
    /// maps to a plain Exception. The payload is decoded as the message text.
    /// </summary>
    private static void ThrowIfError(PendingResponse response)
    {
        if (response.ResultCode == Protocol.ResultOk)
            return;

        var message = response.Payload != null
            ? Encoding.UTF8.GetString(response.Payload)
            : "Unknown error";

        Exception exception = response.ResultCode switch
        {
            Protocol.ResultQDCanNotOpenException => new QDCanNotOpenException(message),
            Protocol.ResultQDCanException => new QDCanException(message),
            _  => new Exception(message)
        };

        throw exception;
    }

    // Performs a blocking SDO read on the host. The call blocks until the host has
    // returned the result of the SDO Read command or the configured command timeout elapsed.
    public SdoReadResult ReadSdo(byte nodeId, ushort index, byte subIndex)
    {
        _logger.LogDebug("Sending Read SDO command, Node {node}, Index {index}, SubIndex {subIndex}", nodeId, index, subIndex);
        var response = SendCommand(w =>
        {
            w.Write(Protocol.CmdReadSdo);
            w.Write(nodeId);
            w.Write(index);
            w.Write(subIndex);
        });
        _logger.LogDebug("Read SDO command {r}", response.ResultCode == Protocol.ResultOk ? "success" : "failed");
        if (response.ResultCode == Protocol.ResultQDCanNotOpenException)
        {
            // Host reports "not open" as result code 1 (the same mechanism as all other
            // commands). Keep the client flag in sync with the real host state.
            IsOpen = false;
        }
        ThrowIfError(response);
        // Payload is non-null here because an OK SDO response always yields an array. A nonzero
        // ErrorCode still reports an SDO failure without throwing.
        return new SdoReadResult(response.Payload!, response.ErrorCode);
    }

    /// <summary>
    /// Closing the socket makes the reader thread's blocking read fail, which ends that thread.
    /// Every step null-checks, so repeated calls do nothing extra.
    /// </summary>
    private void ReleaseConnection()
    {
        IsOpen = false;
        _writer?.Dispose();
        _reader?.Dispose();
        _tcp?.Close();

        _writer = null;
        _reader = null;
        _tcp = null;
        _readerThread = null;
    }

    public void Close()
    {
        _logger.LogInformation("Closing");

        // Without a connection Close returns here only when no host process is left to stop;
        // otherwise the Close command fails below and the host is still stopped.
        if (_tcp == null && _hostProcess == null)
        {
            _logger.LogInformation("TCP is already closed");
            return;
        }

        // Tell the host to close, then release the connection.
        // After that we ensure the host process is stopped.
        try
        {
            _logger.LogDebug("Sending Close command");
            var response = SendCommand(w => w.Write(Protocol.CmdClose));
            _logger.LogDebug("Close command result {r}", response.ResultCode == Protocol.ResultOk ? "success" : "failed");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error with Close command");
        }
        finally
        {
            _logger.LogInformation("Releasing connection");
            ReleaseConnection();
            IsOpen = false;

            try
            {
                if (_hostProcess != null)
                {
                    // With AlwaysCloseHost, a host that was reused rather than started is killed
                    // as well.
                    if (_ownsHostProcess || _alwaysCloseHost)
                    {
                        _logger.LogInformation("Stopping host exe");

                        try
                        {
                            // Async reads were begun only on a process this client started.
                            if (_ownsHostProcess)
                            {
                                _logger.LogDebug("Stopping asynchronous reads");
                                // Stop the asynchronous output/error reads so the
                                // redirected streams are released. Without this the
                                // background reads keep running after the host is
                                // killed and prevent the process from exiting.
                                try { _hostProcess.CancelOutputRead(); } catch { /* read may not have been started */ }
                                try { _hostProcess.CancelErrorRead(); } catch { /* read may not have been started */ }
                            }

                            // Ensure host process is terminated and wait for exit
                            if (!_hostProcess.HasExited)
                            {
                                _logger.LogDebug("Host is alive, killing it now");
                                // Only the host process itself is killed, not its child processes.
                                _hostProcess.Kill(entireProcessTree: false);

                                if (_hostProcess.WaitForExit(2000))
                                {
                                    _logger.LogInformation("Host process has terminated");
                                }
                                else
                                {
                                    _logger.LogWarning("Host processed did not end within 2 seconds");
                                }
                            }
                        }
                        finally
                        {
                            // Only release the process reference when we actually own it.
                            // If the host was started by a different client we are merely
                            // attached and must not dispose of a process we do not own.
                            if (_ownsHostProcess)
                            {
                                _logger.LogDebug("Disposing of host process reference");
                                _hostProcess.Dispose();
                            }

                            _hostProcess = null;
                        }
                    }
                    // The reference is cleared on every path, so the next Open searches for or
                    // starts a host again.
                    _hostProcess = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while stopping host exe");
            }
            finally
            {
                _logger.LogDebug("Close is complete");
            }
        }
    }

    public void Dispose()
    {
        _logger.LogInformation("{name} disposing", nameof(LegacyCanCommClient));
        // Set before Close, so the reader loop stops reading further messages once the socket is
        // released.
        _disposed = true;
        Close();
    }

    /// <summary>
    /// The reader thread fills these fields under _sendLock before setting Ready. The sender reads
    /// them only after Ready is signalled.
    /// </summary>
    private sealed class PendingResponse
    {
        public byte ResultCode;
        public byte[]? Payload;
        public uint ErrorCode;
        public bool Faulted;
        public readonly ManualResetEventSlim Ready = new(false);
    }

    /// <summary>
    /// These byte values must match the host's protocol exactly.
    /// </summary>
    private static class Protocol
    {
        public const byte CmdOpen = 0x01;
        public const byte CmdReadSdo = 0x02;
        public const byte CmdClose = 0x03;

        public const byte ResultOk = 0x00;
        public const byte ResultQDCanNotOpenException = 0x01;
        public const byte ResultQDCanException = 0x02;
    }
}
