/*
 * Settings object carrying one integer value, MonitorInterval.
 */
namespace BRIRIREX.HealthMonitor.Core;

public class CanServiceSettings
{
    public int MonitorInterval { get; set; }
}
