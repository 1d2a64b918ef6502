/*
 * Records for personal context notes: stored entries, the upsert shape, and the retrieval request
 * and result used to pick notes relevant to a question. Through its scope, an entry is either
 * reusable across profiles or tied to one interview profile.
 */
namespace MeetingQuestionAssistant.Core.Models;

// The names are the exact text the store writes and filters on.
public enum PersonalContextScope
{
    Reusable,
    InterviewProfile
}

public sealed record PersonalContextEntry(
    string Id,
    string? MeetingProfileId,
    string Category,
    string Title,
    string Content,
    IReadOnlyList<string> Tags,
    string SourceKind,
    string SourceDescription,
    bool IsActive,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? UpdatedAtUtc,
    PersonalContextScope Scope,
    string ProfileDisplayName)
{
    /// <summary>
    /// Reusable entries always show "Reusable". Profile entries show their profile label, or
    /// "Interview profile" when that label is blank.
    /// </summary>
    public string ScopeDisplayName => Scope == PersonalContextScope.Reusable
        ? "Reusable"
        : string.IsNullOrWhiteSpace(ProfileDisplayName) ? "Interview profile" : ProfileDisplayName;
}

/// <summary>A null or blank Id creates a new entry.</summary>
public sealed record PersonalContextUpsert(
    string? Id,
    string? MeetingProfileId,
    string Category,
    string Title,
    string Content,
    IReadOnlyList<string> Tags,
    string SourceKind,
    string SourceDescription,
    bool IsActive,
    PersonalContextScope Scope);

/// <summary>
/// With the defaults, only matches scoring at least 0.25 are kept, and at most five come back.
/// </summary>
public sealed record PersonalContextRetrievalRequest(
    string MeetingProfileId,
    string QuestionText,
    double MinimumScore = 0.25,
    int MaxResults = 5);

public sealed record PersonalContextMatch(PersonalContextEntry Entry, double Score, string Reason);

/// <summary>
/// Besides the matches, the result counts the eligible reusable entries, the eligible entries of
/// the active profile, and the entries excluded because they belong to other profiles.
/// </summary>
public sealed record PersonalContextRetrievalResult(
    string Summary,
    double MinimumScore,
    int MaxResults,
    int EligibleReusableCount,
    int EligibleActiveProfileCount,
    int ExcludedOtherProfileCount,
    IReadOnlyList<PersonalContextMatch> Matches);
