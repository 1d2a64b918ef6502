namespace MeetingQuestionAssistant.Core.Models;

public sealed record ApplicationVersion(string DisplayVersion, string AssemblyVersion, string FileVersion);

/// <summary>UpdateMode is "optional" or "required".</summary>
public sealed record ApplicationReleaseManifest(
    string LatestVersion,
    string UpdateMode,
    string? MinimumSupportedVersion,
    string? ReleaseNotes,
    string DownloadUrl);

/// <summary>What the most recent manifest request did; FailureCategory is null when it succeeded.</summary>
public sealed record ApplicationReleaseManifestStatus(
    bool ConfigurationAvailable,
    int? HttpStatusCode,
    bool BetaRowReturned,
    bool ParseSucceeded,
    string? FailureCategory);

public sealed record ApplicationUpdate(
    string InstalledVersion,
    string LatestVersion,
    string? ReleaseNotes,
    bool IsRequired,
    string DownloadUrl);
