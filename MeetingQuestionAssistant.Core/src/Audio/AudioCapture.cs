/*
 * Models published by audio capture. A snapshot for each source holds its state, level, requested
 * and resolved device, native and canonical formats, and metrics that include what the backend
 * itself reported. The records are immutable with init properties, so every change arrives as a
 * new snapshot through AudioCaptureChangedEventArgs. Unset counters default to zero, and sample
 * levels default to zero peak and RMS.
 */
namespace MeetingQuestionAssistant.Core.Models;

public enum AudioCaptureState
{
    Stopped,
    Capturing,
    Faulted
}

public sealed record AudioLevel(int Percent);

public sealed record AudioSampleLevel(double Peak, double Rms);

public sealed record AudioFormat(int SampleRate, int BitsPerSample, int Channels, string Encoding)
{
    /// <summary>
    /// For example, the canonical format displays as "16000 Hz, 16-bit, 1 ch, PCM".
    /// </summary>
    public string DisplayName => $"{SampleRate} Hz, {BitsPerSample}-bit, {Channels} ch, {Encoding}";
}

/// <summary>What the capture backend itself reported; blank strings mean "not known".</summary>
public sealed record AudioCaptureBackendDiagnostics
{
    public string? RequestedEndpointId { get; init; }
    public string? ResolvedEndpointId { get; init; }
    public string? FriendlyName { get; init; }
    public string? DeviceFriendlyName { get; init; }
    public string? EndpointDataFlow { get; init; }
    public string? EndpointState { get; init; }
    public string? CaptureImplementation { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public long DataAvailableCallbackCount { get; init; }
    public DateTimeOffset? LastDataAvailableAt { get; init; }
    public int LastDataAvailableByteCount { get; init; }
    public long TotalDataAvailableBytes { get; init; }
    /// <summary>
    /// Defaults to zero levels, so readers get a record rather than null before any audio arrives.
    /// </summary>
    public AudioSampleLevel NativeSampleLevel { get; init; } = new(0, 0);
    public string? StopReason { get; init; }
}

public sealed record AudioCaptureMetrics
{
    public long FramesCaptured { get; init; }
    public long FramesDelivered { get; init; }
    public long FramesDropped { get; init; }
    public long BytesCaptured { get; init; }
    public long AudioDiscontinuities { get; init; }
    public int QueueDepth { get; init; }
    public DateTimeOffset? LastFrameTimestamp { get; init; }
    /// <summary>
    /// LastDeviceEvent and LastError are empty rather than null until something is recorded.
    /// </summary>
    public string LastDeviceEvent { get; init; } = string.Empty;
    public string LastError { get; init; } = string.Empty;
    public AudioSampleLevel CanonicalSampleLevel { get; init; } = new(0, 0);
    /// <summary>
    /// Defaults to a diagnostics record whose strings are null, so the record itself is never null.
    /// </summary>
    public AudioCaptureBackendDiagnostics BackendDiagnostics { get; init; } = new();
}

/// <summary>
/// RequestedDevice is the entry given to StartAsync (possibly the system-default option);
/// SelectedDevice is the endpoint it resolved to.
/// </summary>
public sealed record AudioCaptureSnapshot(AudioSourceKind SourceKind, AudioCaptureState State, string StatusText)
{
    public AudioLevel Level { get; init; } = new(0);
    public AudioCaptureMetrics Metrics { get; init; } = new();
    public AudioEndpointDevice? RequestedDevice { get; init; }
    public AudioEndpointDevice? SelectedDevice { get; init; }
    public AudioFormat? NativeFormat { get; init; }
    // Speech-to-text takes 16 kHz 16-bit mono PCM, so every source is converted to it.
    public AudioFormat CanonicalFormat { get; init; } = new(16000, 16, 1, "PCM");
}

public sealed class AudioCaptureChangedEventArgs(AudioCaptureSnapshot snapshot) : EventArgs
{
    public AudioCaptureSnapshot Snapshot { get; } = snapshot;
}
