using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Abstractions;

/// <summary>Events may be raised on any thread.</summary>
public interface IAudioDeviceService
{
    event EventHandler<AudioDeviceChangedEventArgs>? DevicesChanged;

    /// <summary>The system-default option first, then the active endpoints.</summary>
    Task<IReadOnlyList<AudioEndpointDevice>> ListDevicesAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default);

    /// <summary>Null when Windows has no default endpoint for the source.</summary>
    Task<AudioEndpointDevice?> ResolveDefaultDeviceAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default);
}

/// <summary>
/// One capture per source. A start that fails may throw or leave a snapshot that is not Capturing;
/// a device failure later is published as a Faulted snapshot with Metrics.LastError set.
/// </summary>
public interface IAudioCaptureService
{
    event EventHandler<AudioCaptureChangedEventArgs>? CaptureChanged;

    AudioCaptureSnapshot GetSnapshot(AudioSourceKind sourceKind);

    Task StartAsync(AudioSourceKind sourceKind, AudioEndpointDevice device, CancellationToken cancellationToken = default);

    Task StopAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default);

    Task StopAllAsync();
}

/// <summary>
/// Transcribes the captured audio of a source. StartAsync returns only once the session is
/// Connected or has failed, so the snapshot read right after it is settled.
/// </summary>
public interface IAudioTranscriptionService
{
    event EventHandler<AudioTranscriptionChangedEventArgs>? TranscriptionChanged;

    /// <summary>Raised for partial and final results, on recognizer threads.</summary>
    event EventHandler<SpeechToTextTranscriptEventArgs>? TranscriptReceived;

    AudioTranscriptionSnapshot GetSnapshot(AudioSourceKind sourceKind);

    Task StartAsync(AudioSourceKind sourceKind, SpeechToTextSessionOptions options, CancellationToken cancellationToken = default);

    Task StopAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default);

    Task StopAllAsync();

    /// <summary>Stops feeding audio at once; safe from any thread and never throws.</summary>
    void CancelAudioIntakeSynchronously();
}
