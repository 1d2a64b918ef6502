/*
 * Models passed between speech-to-text services and their consumers. Session options go in, and
 * transcripts and status snapshots with running metrics come out through event args. Each
 * transcript maps its source kind onto the conversation's audio source.
 */
namespace MeetingQuestionAssistant.Core.Models;

public enum SpeechToTextConnectionState
{
    Stopped,
    Connecting,
    Connected,
    Error
}

/// <summary>Both sources share one set of speech settings; only SourceKind differs.</summary>
public sealed record SpeechToTextSessionOptions(
    AudioSourceKind SourceKind,
    string Key,
    string Region,
    string Endpoint,
    string Language);

public sealed record SpeechToTextTranscript(
    AudioSourceKind SourceKind,
    TranscriptEventType EventType,
    string Text,
    string SegmentId)
{
    /// <summary>
    /// Only the FinalTranscript event type counts, so partial and corrected transcripts report
    /// false.
    /// </summary>
    public bool IsFinal => EventType == TranscriptEventType.FinalTranscript;

    /// <summary>
    /// Every source kind except LocalMicrophone maps to RemoteAudio.
    /// </summary>
    public AudioSource ToTranscriptSource() =>
        SourceKind == AudioSourceKind.LocalMicrophone ? AudioSource.Microphone : AudioSource.RemoteAudio;
}

public sealed class SpeechToTextTranscriptEventArgs(SpeechToTextTranscript transcript) : EventArgs
{
    public SpeechToTextTranscript Transcript { get; } = transcript;
}

/// <summary>
/// Running counters and last-seen values for one transcription source; the string fields start
/// empty rather than null until a value is recorded.
/// </summary>
public sealed record AudioTranscriptionMetrics
{
    public long FramesReceived { get; init; }
    public long FramesSent { get; init; }
    public long FramesDropped { get; init; }
    public long TranscriptsReceived { get; init; }
    public DateTimeOffset? LastAudioFrameTimestamp { get; init; }
    public DateTimeOffset? LastTranscriptTimestamp { get; init; }
    public string LastTranscriptEventType { get; init; } = string.Empty;
    public string LastTranscriptText { get; init; } = string.Empty;
    public string LastProviderEvent { get; init; } = string.Empty;
    public string LastError { get; init; } = string.Empty;
}

public sealed record AudioTranscriptionSnapshot(
    AudioSourceKind SourceKind,
    SpeechToTextConnectionState State,
    string StatusText)
{
    /// <summary>
    /// Uses the same split as ToTranscriptSource: only the local microphone gets its own label.
    /// </summary>
    public string SourceLabel => SourceKind == AudioSourceKind.LocalMicrophone ? "Microphone" : "Meeting audio";
    public string ProviderName { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public AudioTranscriptionMetrics Metrics { get; init; } = new();
}

public sealed class AudioTranscriptionChangedEventArgs(AudioTranscriptionSnapshot snapshot) : EventArgs
{
    public AudioTranscriptionSnapshot Snapshot { get; } = snapshot;
}

public enum LiveAudioRecoveryState
{
    Stopped,
    Capturing,
    Reconnecting,
    WaitingForDefaultDevice,
    WaitingForSpecificDevice,
    Failed
}
