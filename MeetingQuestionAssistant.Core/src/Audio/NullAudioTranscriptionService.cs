/*
 * Stands in for speech-to-text when no live audio is used. Snapshots always report Stopped with a
 * fixed message, and start and stop complete immediately. Neither event keeps its handlers, so no
 * transcript or status change ever reaches a subscriber.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Audio;

/// <summary>For sessions without live audio: never connects and never raises a transcript.</summary>
public sealed class NullAudioTranscriptionService : IAudioTranscriptionService
{
    public event EventHandler<AudioTranscriptionChangedEventArgs>? TranscriptionChanged { add { } remove { } }

    public event EventHandler<SpeechToTextTranscriptEventArgs>? TranscriptReceived { add { } remove { } }

    public AudioTranscriptionSnapshot GetSnapshot(AudioSourceKind sourceKind) =>
        new(sourceKind, SpeechToTextConnectionState.Stopped, "Speech-to-text is not available in this mode.");

    public Task StartAsync(AudioSourceKind sourceKind, SpeechToTextSessionOptions options, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAllAsync() => Task.CompletedTask;

    /// <summary>
    /// Nothing is ever taken in, so there is nothing to cancel.
    /// </summary>
    public void CancelAudioIntakeSynchronously()
    {
    }
}
