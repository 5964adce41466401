/*
 * Exception type that adds nothing to the base Exception.
 */
using System;

namespace BRIRIREX.HealthMonitor.Core;

public class CanServiceRecoveryInProgressException : Exception
{
}
