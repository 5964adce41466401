namespace BRIRIREX.HealthMonitor.Compressor;

/// <summary>
/// Compressor status: bit 0 running, bit 1 error.
/// </summary>
public enum StatusBits : byte
{
    CompressorRunning = 1,
    CompressorErrorAndStopped = 2,
    CompressorRunningAndError = 3
}

/// <summary>
/// Compressor type codes, one per make.
/// </summary>
public enum CryomechVendorSpecificStatusBits : byte
{
    CompressorTypeCryomech = 1
}

public enum SumitomoVendorSpecificStatusBits : byte
{
    CompressorTypeSumitomo = 2
}

public enum CryomechRtuVendorSpecificStatusBits : byte
{
    CompressorTypeCryomechRtu = 3
}
