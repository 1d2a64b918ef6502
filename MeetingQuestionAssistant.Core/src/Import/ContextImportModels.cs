/*
 * Records passed between context import and review: extracted candidates with their review state,
 * the outcome of an import run, and the outcome of approving one candidate.
 */
namespace MeetingQuestionAssistant.Core.Models;

public enum CandidateReviewState
{
    Unapproved,
    Approved,
    Rejected
}

/// <summary>An extracted note awaiting review; nothing is stored until it is approved.</summary>
public sealed record CandidatePersonalContextEntry(
    string Category,
    string Title,
    string Content,
    IReadOnlyList<string> Tags,
    string SourceKind,
    string SourceDescription,
    PersonalContextScope Scope,
    string? MeetingProfileId,
    double? ExtractionConfidence,
    CandidateReviewState ReviewState);

public sealed record ContextImportResult(bool IsSuccess, string ErrorMessage, IReadOnlyList<CandidatePersonalContextEntry> Candidates)
{
    /// <summary>
    /// A failure carries its message and an empty candidate list, so callers can enumerate
    /// Candidates without a null check.
    /// </summary>
    public static ContextImportResult Failure(string message) => new(false, message, []);
}

public sealed record ContextImportApprovalResult(CandidatePersonalContextEntry Candidate, bool Persisted, bool WasDuplicate);
