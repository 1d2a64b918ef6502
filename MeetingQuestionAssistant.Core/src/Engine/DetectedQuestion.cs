/*
 * Types for a question the session engine detected: its kind, its lifecycle state, where its
 * answer came from, and the time to its first speakable sentence.
 */
namespace MeetingQuestionAssistant.Core.Models;

public enum QuestionKind
{
    Standalone,
    CandidateFollowUp
}

/// <summary>Detected and ResponseReady are still open; Complete and Abandoned are final.</summary>
public enum QuestionState
{
    Detected,
    ResponseReady,
    Complete,
    Abandoned
}

/// <summary>
/// The engine leaves None while no answer exists yet, and sets it again when answering ends without
/// text or fails.
/// </summary>
public enum AnswerSource
{
    None,
    PreparedAnswer,
    AiGenerated
}

public sealed record QuestionMetrics(double? TimeToFirstSpeakableSentenceMs);

public sealed record DetectedQuestion(
    string Id,
    int DetectionSequence,
    string OriginalText,
    string ActionableQuestionText,
    QuestionKind Kind,
    string? LinkedQuestionId,
    IReadOnlyList<string> RequestedSubtopics,
    string AnswerText,
    AnswerSource AnswerSource,
    PreparedAnswerMatchResult? Match,
    QuestionState State,
    QuestionMetrics Metrics);
