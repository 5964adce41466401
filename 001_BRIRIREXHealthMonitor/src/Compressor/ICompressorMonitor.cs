/*
 * Declares the known compressor kinds and a monitor contract that exposes the latest status
 * snapshot and an update event.
 */
using System;

namespace BRIRIREX.HealthMonitor.Compressor;

public enum CompressorTypes
{
    Cryomech,
    CryomechRTU,
    Sumitomo,
    Unknown
}

public interface ICompressorMonitor
{
    CompressorStatusSnapshot CompressorStatus { get; }

    event EventHandler<CompressorStatusSnapshot>? CompressorDataUpdatedUnsafe;
}
