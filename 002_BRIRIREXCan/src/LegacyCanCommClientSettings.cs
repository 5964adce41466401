using System.Diagnostics.CodeAnalysis;

namespace BRIRIREX.Can;

[ExcludeFromCodeCoverage]
public class LegacyCanCommClientSettings
{
    /// <summary>
    /// Path to the host process exe (e.g. ../BRIRIREX.Can.LegacyHost.exe)
    /// </summary>
    public string HostExe { get; set; } = "BRIRIREX.Can.LegacyHost.exe";
    public string Host { get; set; } = "127.0.0.1";
    /// <summary>
    /// Must match the port the host listens on.
    /// </summary>
    public int Port { get; set; } = 45320;
    /// <summary>
    /// When false, _hostProcess is never set, so Close never stops a host.
    /// </summary>
    public bool StartHostProcess { get; set; } = true;
    /// <summary>
    /// If true the client will always attempt to close the host process at Close,
    /// even if the client did not start it. If false the client will only stop
    /// the process when it owned it (started the host itself).
    /// </summary>
    public bool AlwaysCloseHost { get; set; } = true;

    /// <summary>
    /// Timeout in millisecond.
    /// </summary>
    public int SendCommandTimeoutMs { get; set; } = 2000;

    /// <summary>
    /// Maximum time the client keeps trying to reach the host after (re)starting it.
    /// Needed because the host process needs a moment after startup before it accepts
    /// connections. A race can occur in CI where process is not zero yet, but it will not bind to a port
    /// </summary>
    public int ConnectTimeoutMs { get; set; } = 10000;

    /// <summary>
    /// Delay between individual connection attempts while the host is still starting up.
    /// </summary>
    public int ConnectRetryDelayMs { get; set; } = 100;

    /// <summary>
    /// Timeout for a single connection attempt while retrying.
    /// </summary>
    public int ConnectAttemptTimeoutMs { get; set; } = 2000;
}
