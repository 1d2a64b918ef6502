namespace MeetingQuestionAssistant.Core.Models;

// The names are the exact text the store writes and filters on.
public enum PreparedAnswerScope
{
    Reusable,
    InterviewProfile
}

public sealed record PreparedAnswer(
    string Id,
    PreparedAnswerScope Scope,
    string? MeetingProfileId,
    string CanonicalQuestion,
    string ExactAnswer,
    string Category,
    IReadOnlyList<string> Tags,
    bool IsEnabled,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<PreparedAnswerVariation> Variations);

public sealed record PreparedAnswerVariation(string Id, string PreparedAnswerId, string VariationText, DateTimeOffset CreatedAtUtc);

/// <summary>A null or blank Id creates a new prepared answer.</summary>
public sealed record PreparedAnswerUpsert(
    string? Id,
    PreparedAnswerScope Scope,
    string? MeetingProfileId,
    string CanonicalQuestion,
    string ExactAnswer,
    string Category,
    IReadOnlyList<string> Tags,
    bool IsEnabled,
    IReadOnlyList<string> Variations);

/// <summary>One enabled prepared answer as a matching candidate: its question and every alternate phrasing.</summary>
public sealed record SavedQuestionEntry(string Id, string QuestionText, string AnswerText, IReadOnlyList<string> Alternatives);

public sealed record SavedAnswerSearchOptions(double MinimumLexicalScore = 0.6);

/// <summary>
/// The best local match. Without a match, IsMatch is false, the method is None and Confidence is
/// the best lexical score seen.
/// </summary>
public sealed record SavedAnswerLookupResult(
    bool IsMatch,
    PreparedAnswerMatchMethod MatchMethod,
    string PreparedAnswerId,
    string CanonicalQuestion,
    string MatchedPhrase,
    string ExactAnswer,
    double Confidence,
    double RunnerUpConfidence);
