/*
 * Immutable view of one source's recovery state. A new one is built for every change and handed to
 * RecoveryChanged listeners in the event args below.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.Services;

public sealed record LiveAudioRecoverySnapshot(
    AudioSourceKind SourceKind,
    LiveAudioRecoveryState State,
    bool UsesSystemDefault,
    string RequestedEndpointId,
    string? PreviousResolvedEndpointId,
    string? ResolvedEndpointId,
    long Generation,
    int AttemptCount,
    DateTimeOffset? FirstAttemptAt,
    DateTimeOffset? LastAttemptAt,
    TimeSpan? ReconnectDuration,
    string? LastNotification,
    string? NotificationEndpointId,
    string? LastFailureReason,
    string? LastResult);

public sealed class LiveAudioRecoveryChangedEventArgs : EventArgs
{
    public LiveAudioRecoveryChangedEventArgs(LiveAudioRecoverySnapshot snapshot)
    {
        Snapshot = snapshot;
    }

    public LiveAudioRecoverySnapshot Snapshot { get; }
}
