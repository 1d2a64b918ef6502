using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Abstractions;

public interface IApplicationVersionProvider
{
    ApplicationVersion Current { get; }
}

/// <summary>Ordinary failures give null and are described by LastStatus rather than thrown.</summary>
public interface IApplicationReleaseManifestService
{
    ApplicationReleaseManifestStatus? LastStatus { get; }

    Task<ApplicationReleaseManifest?> GetBetaReleaseAsync(CancellationToken cancellationToken);
}
