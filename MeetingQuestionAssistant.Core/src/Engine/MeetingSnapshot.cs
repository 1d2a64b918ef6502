/*
 * Immutable records holding a point-in-time view of a meeting session: status texts, the current
 * question and answer, history and diagnostic lines, and the tracked questions.
 */
namespace MeetingQuestionAssistant.Core.Models;

/// <summary>
/// One entry of the Questions list carried by a MeetingSnapshot.
/// </summary>
public sealed record MeetingQuestionSnapshot(
    string Id,
    string Question,
    string Answer,
    string AnswerSource,
    int EstimatedSpeakingSeconds);

public sealed record MeetingSnapshot(
    string Status,
    string ProfileName,
    string RemoteAudioStatus,
    string MicrophoneStatus,
    string NextStatus,
    string Question,
    string Metadata,
    string Answer,
    int EstimatedSpeakingSeconds,
    IReadOnlyList<string> History,
    IReadOnlyList<string> Diagnostics,
    IReadOnlyList<MeetingQuestionSnapshot> Questions,
    string? ActiveQuestionId);
