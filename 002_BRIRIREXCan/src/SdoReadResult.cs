using System.Diagnostics.CodeAnalysis;

namespace BRIRIREX.Can;

/// <summary>
/// Encapsulates the result of a got SDO Read command.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed record SdoReadResult(byte[] Data, uint ErrorCode)
{
    /// <summary>
    /// Indicates whether the command returned an error.
    /// </summary>
    public bool HasError { get => ErrorCode != 0; }

    /// <summary>
    /// The error code returned by the command.
    /// </summary>
    public CanOpenError Error=> CanOpenError.FromInt(ErrorCode);
}
