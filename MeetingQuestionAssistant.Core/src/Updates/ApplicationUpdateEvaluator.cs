using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Services;

public static class ApplicationUpdateEvaluator
{
    /// <summary>
    /// Null when the installed version is current or either version cannot be read; otherwise an
    /// update that is required when the manifest says so or the installed version is below the
    /// minimum supported one.
    /// </summary>
    public static ApplicationUpdate? Evaluate(ApplicationVersion current, ApplicationReleaseManifest manifest)
    {
        if (SemanticVersion.Parse(manifest.LatestVersion) is not { } latest
            || (SemanticVersion.Parse(current.DisplayVersion) ?? SemanticVersion.Parse(current.FileVersion)) is not { } installed
            || installed.CompareTo(latest) >= 0)
            return null;
        var required = string.Equals(manifest.UpdateMode?.Trim(), "required", StringComparison.OrdinalIgnoreCase)
            || SemanticVersion.Parse(manifest.MinimumSupportedVersion) is { } minimum && installed.CompareTo(minimum) < 0;
        return new ApplicationUpdate(current.DisplayVersion, manifest.LatestVersion, manifest.ReleaseNotes, required, manifest.DownloadUrl);
    }

    /// <summary>"1.2.3", "v1.2.3-beta.2" or "1.2.3+build"; build metadata is ignored as semantic versioning says.</summary>
    private sealed record SemanticVersion(Version Core, string[] PreRelease) : IComparable<SemanticVersion>
    {
        public static SemanticVersion? Parse(string? text)
        {
            var value = (text ?? string.Empty).Trim().TrimStart('v', 'V').Split('+')[0];
            var dash = value.IndexOf('-');
            if (!Version.TryParse(dash < 0 ? value : value[..dash], out var version))
                return null;
            // Missing parts count as zero, so "1.2" equals "1.2.0.0".
            var core = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
            return new(core, dash < 0 ? [] : value[(dash + 1)..].Split('.'));
        }

        // A pre-release sorts below its release; numeric labels compare as numbers, others ordinally.
        public int CompareTo(SemanticVersion? other)
        {
            var result = Core.CompareTo(other!.Core);
            if (result != 0)
                return result;
            if (PreRelease.Length == 0 || other.PreRelease.Length == 0)
                return other.PreRelease.Length.CompareTo(PreRelease.Length);
            for (var i = 0; i < Math.Min(PreRelease.Length, other.PreRelease.Length); i++)
            {
                result = int.TryParse(PreRelease[i], out var left) && int.TryParse(other.PreRelease[i], out var right)
                    ? left.CompareTo(right)
                    : string.CompareOrdinal(PreRelease[i], other.PreRelease[i]);
                if (result != 0)
                    return result;
            }
            return PreRelease.Length.CompareTo(other.PreRelease.Length);
        }
    }
}
