/*
 * Records for stored meeting history: a session header, its question items, and the detail that
 * pairs them. Two start records keep what a session began with, one for its configuration and one
 * for its transcript source. Items belong to a session through SessionId and may point at an
 * earlier question through LinkedPreviousQuestionId.
 */
namespace MeetingQuestionAssistant.Core.Models;

public sealed record MeetingHistorySession(
    string Id,
    string InterviewProfileId,
    string ProfileName,
    string Company,
    string Role,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? EndedAtUtc,
    string Mode,
    string? EndReason,
    int QuestionCount,
    string DisplayTitle,
    bool IsInterrupted);

/// <summary>
/// Sequence orders the items within a session. Classification and answer source are kept as strings
/// here, unlike the QuestionKind and AnswerSource enums the live engine uses.
/// </summary>
public sealed record MeetingHistoryItem(
    string Id,
    string SessionId,
    int Sequence,
    DateTimeOffset AcceptedAtUtc,
    string OriginalQuestionText,
    string ActionableQuestionText,
    string Classification,
    string? LinkedPreviousQuestionId,
    IReadOnlyList<string> RequestedSubtopics,
    string AnswerText,
    string AnswerSource,
    double? PreparedMatchConfidence,
    bool IsCompleted,
    bool IsInterrupted,
    double? TimeToFirstSpeakableSentenceMs,
    IReadOnlyList<string> PersonalContextTitles);

/// <summary>
/// The shape GetMeetingHistorySessionAsync returns: one session together with its items.
/// </summary>
public sealed record MeetingHistorySessionDetail(MeetingHistorySession Session, IReadOnlyList<MeetingHistoryItem> Items);

/// <summary>The configuration a live session started with, kept alongside its history.</summary>
public sealed record MeetingHistoryStartRequest(
    string SessionId,
    string? InterviewProfileId,
    string SessionType,
    DateTimeOffset StartedAtUtc,
    string Mode,
    string AnswerDepth,
    string Persistence,
    bool PrivacyEnabled,
    string MeetingIntelligence,
    string IntentEvidence,
    string FormatDecisions,
    string SpeedMode,
    bool LoopbackEnabled,
    double EchoWindowSeconds,
    string SemanticSuppression,
    int ProcessorCount,
    int WorkerCount);

/// <summary>Source is "mode:backend"; AudioSource is "microphone" or "system_loopback".</summary>
public sealed record TranscriptSessionRecord(
    string SessionId,
    string? InterviewProfileId,
    string SessionType,
    DateTimeOffset StartedAtUtc,
    string Source,
    string AudioSource,
    bool UsesContinuousVoiceActivityDetection);
