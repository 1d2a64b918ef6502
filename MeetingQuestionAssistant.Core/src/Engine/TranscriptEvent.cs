namespace MeetingQuestionAssistant.Core.Models;

public enum TranscriptEventType
{
    SpeechStarted,
    PartialTranscript,
    FinalTranscript,
    SpeechEnded,
    TranscriptCorrected
}

/// <summary>Only the local microphone is named; every other source is the meeting's (remote) audio.</summary>
public enum AudioSource
{
    Unknown,
    RemoteAudio,
    Microphone
}

/// <summary>One transcript event from live speech-to-text, manual injection or the scenario runner.</summary>
public sealed record TranscriptEvent(
    TranscriptEventType EventType,
    AudioSource Source,
    string Text,
    string SegmentId,
    string Origin)
{
    public bool IsMicrophone => Source == AudioSource.Microphone;

    public string Label() => $"{(IsMicrophone ? "USER_MICROPHONE" : "REMOTE_AUDIO")} {EventType}: {Text}";
}
