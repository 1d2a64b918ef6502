namespace MeetingQuestionAssistant.Core.Models;

/// <summary>Scope is sent to the model as text, so it carries the scope's name.</summary>
public sealed record PreparedAnswerShortlistItem(
    string PreparedAnswerId,
    string CanonicalQuestion,
    IReadOnlyList<string> Variations,
    string Scope);

public sealed record PreparedAnswerSemanticRequest(
    string ActionableQuestion,
    string OriginalQuestion,
    IReadOnlyList<string> DetectedSubtopics,
    QuestionContextHint ContextHint,
    IReadOnlyList<PreparedAnswerShortlistItem> Shortlist,
    IReadOnlyList<ConversationTurn> RecentRemoteContext);

// The names are parsed from model output with a case-sensitive Enum.Parse; keep them exact.
public enum PreparedAnswerIntentEquivalence
{
    Equivalent,
    CloselyRelatedButDifferent,
    Ambiguous,
    NotRelated
}

public sealed record PreparedAnswerSemanticDecision(
    bool IsMatch,
    string? MatchedPreparedAnswerId,
    double Confidence,
    PreparedAnswerIntentEquivalence IntentEquivalence,
    string MatchedCanonicalQuestion,
    string MatchedVariation,
    string? RunnerUpPreparedAnswerId,
    double RunnerUpConfidence,
    string ReasonCode,
    string SafeReason,
    IReadOnlyList<string> KeyIntentTerms,
    IReadOnlyList<string> MissingOrConflictingIntentTerms)
{
    /// <summary>No decision could be made; ReasonCode says why (not-configured, http-failure, ...).</summary>
    public static PreparedAnswerSemanticDecision NoMatch(string reasonCode, string safeReason) => new(
        false, null, 0, PreparedAnswerIntentEquivalence.Ambiguous, string.Empty, string.Empty,
        null, 0, reasonCode, safeReason, [], []);
}
