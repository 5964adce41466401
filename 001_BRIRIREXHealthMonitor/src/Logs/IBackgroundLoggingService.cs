/*
 * Exposes the log data definitions and an event that carries logged data frames.
 */
using System;
using BRIRIREX.BackgroundLogging;

namespace BRIRIREX.HealthMonitor.Logs;

public interface IBackgroundLoggingService
{
    LogDataDefinition[] LogDataDefinitions { get; }

    event EventHandler<LogDataFrame>? FrameLoggedUnsafe;
}
