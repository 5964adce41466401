/*
 * Declares an internal class with no members, so it carries no data or behavior.
 */
namespace BRIRIREX.HealthMonitor.Logs;

internal class BackgroundLogData
{

}
