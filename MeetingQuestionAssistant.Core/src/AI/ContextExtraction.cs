/*
 * Request and result records for turning résumé text, job description text or guided onboarding
 * answers into candidate context entries. Each candidate is tagged as a personal fact or role
 * context and carries a confidence value.
 */
namespace MeetingQuestionAssistant.Core.Models;

public enum ContextImportSourceKind
{
    ResumeText,
    JobDescriptionText
}

public sealed record ContextImportRequest(
    ContextImportSourceKind SourceKind,
    string SourceText,
    string SourceDescription,
    string? MeetingProfileId,
    PersonalContextScope Scope);

public sealed record GuidedOnboardingQuestion(string Topic, string Prompt);

public sealed record GuidedOnboardingAnswer(GuidedOnboardingQuestion Question, string Answer);

/// <summary>An empty MeetingProfileId means no profile was selected.</summary>
public sealed record GuidedOnboardingExtractionRequest(
    string MeetingProfileId,
    IReadOnlyList<GuidedOnboardingAnswer> Answers,
    string SourceDescription);

public enum CandidateContextKind
{
    PersonalFact,
    RoleContext
}

public sealed record ExtractedContextCandidate(
    string Category,
    string Title,
    string Content,
    IReadOnlyList<string> Tags,
    CandidateContextKind ContextKind,
    double Confidence);

public sealed record ContextExtractionProviderResult(
    bool IsSuccess,
    IReadOnlyList<ExtractedContextCandidate> Candidates,
    string ErrorMessage = "")
{
    /// <summary>
    /// A failure always has IsSuccess false and an empty candidate list.
    /// </summary>
    public static ContextExtractionProviderResult Failure(string errorMessage) => new(false, [], errorMessage);
}
