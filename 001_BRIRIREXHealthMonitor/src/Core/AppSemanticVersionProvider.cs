/*
 * Reads the product version of the running executable and parses it as a semantic version. Any
 * failure (no module path, empty product version, text that does not match) yields null instead of
 * an exception. On a match, the numeric groups are converted with int.Parse, and the pre-release
 * text is split at its first dot into a label and the rest.
 */
using Avalonia.Controls;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BRIRIREX.HealthMonitor.Core;

public class AppSemanticVersionProvider
{
    public static AppSemanticVersion? GetAppSemanticVersion()
    {
        // MainModule can be null, so the file name is null-checked before it is used.
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (exePath == null)
        {
            return null;
        }
        var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
        if (string.IsNullOrEmpty(versionInfo.ProductVersion))
        {
            return null;
        }
        // Parse semantic version from the product version string
        var semanticPattern = @"^(?<major>0|[1-9]\d*)\.(?<minor>0|[1-9]\d*)\.(?<patch>0|[1-9]\d*)(?:-(?<prerelease>(?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*)(?:\.(?:0|[1-9]\d*|\d*[a-zA-Z-][0-9a-zA-Z-]*))*))?(?:\+(?<buildmetadata>[0-9a-zA-Z-]+(?:\.[0-9a-zA-Z-]+)*))?$";
        var regex = new Regex(semanticPattern);
        var match = regex.Match(versionInfo.ProductVersion);
        if (!match.Success)
        {
            return null;
        }

        var prereleaseGroup = match.Groups["prerelease"];
        var prerelease = prereleaseGroup.Success ? prereleaseGroup.Value : null;

        // Parse the pre-release components
        string? label = null;
        string? rest = null;
        if (prerelease != null)
        {
            // Only the first dot splits the text; for example, "1.4.2-beta.3.1+x7" gives label
            // "beta" and rest "3.1", while "rc" alone gives label "rc" and a null rest.
            var dotIndex = prerelease.IndexOf('.');
            label = dotIndex >= 0 ? prerelease.Substring(0, dotIndex) : prerelease;
            rest = dotIndex >= 0 ? prerelease.Substring(dotIndex + 1) : null;
        }

        return new AppSemanticVersion
        {
            FullText = versionInfo.ProductVersion,
            Major = int.Parse(match.Groups["major"].Value),
            Minor = int.Parse(match.Groups["minor"].Value),
            Patch = int.Parse(match.Groups["patch"].Value),
            PreReleaseFullText = prerelease,
            PreReleaseLabel = label,
            PreReleaseRest = rest,
            BuildMetadata = match.Groups["buildmetadata"].Success ? match.Groups["buildmetadata"].Value : null,
        };
    }
}
