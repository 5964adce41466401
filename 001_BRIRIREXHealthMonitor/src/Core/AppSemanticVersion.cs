/*
 * Record that holds one parsed semantic version: the full text, the numeric major, minor and patch
 * parts, and the optional pre-release (whole, first label and remainder) and build metadata.
 * Values can only be set through object initializers. Record equality compares these backing
 * fields, so two versions parsed from the same text compare equal.
 */
namespace BRIRIREX.HealthMonitor.Core;

public record AppSemanticVersion
{
    private readonly string _fullText;
    private readonly int _major;
    private readonly int _minor;
    private readonly int _patch;
    private readonly string? _preReleaseFullText;
    private readonly string? _preReleaseLabel;
    private readonly string? _preReleaseRest;
    private readonly string? _buildMetadata;

    public AppSemanticVersion()
    {
        // An instance created without an initializer still has non-null FullText; the optional
        // parts stay null.
        _fullText = string.Empty;
    }

    public string FullText
    {
        get => _fullText;
        init => _fullText = value;
    }

    public int Major
    {
        get => _major;
        init => _major = value;
    }

    public int Minor
    {
        get => _minor;
        init => _minor = value;
    }

    public int Patch
    {
        get => _patch;
        init => _patch = value;
    }

    public string? PreReleaseFullText
    {
        get => _preReleaseFullText;
        init => _preReleaseFullText = value;
    }

    public string? PreReleaseLabel
    {
        get => _preReleaseLabel;
        init => _preReleaseLabel = value;
    }

    public string? PreReleaseRest
    {
        get => _preReleaseRest;
        init => _preReleaseRest = value;
    }

    public string? BuildMetadata
    {
        get => _buildMetadata;
        init => _buildMetadata = value;
    }
}
