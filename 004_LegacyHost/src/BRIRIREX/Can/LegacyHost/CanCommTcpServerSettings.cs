/*
 * Holds the TCP port that CanCommTcpServer reads once when it is constructed.
 */
namespace BRIRIREX.Can.LegacyHost;

internal class CanCommTcpServerSettings
{
    public int Port { get; set; }
}
