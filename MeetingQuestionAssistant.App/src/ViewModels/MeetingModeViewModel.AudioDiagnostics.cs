/*
 * Starts audio capture and speech-to-text for one source, turns the service snapshots into
 * multi-line diagnostic text, and maps provider event strings to enum values. Each start helper
 * calls its service, then reads that service's snapshot for the same source and applies it to the
 * view model. It does this on success and again after a caught exception, so the view shows the
 * service's current state either way. Instead of throwing, each start helper returns a one-line
 * status message. Missing or blank diagnostic values are shown as "None" or "Not started" rather
 * than left empty.
 */
using MeetingQuestionAssistant.Core.Models;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    /// <summary>
    /// Exceptions from starting capture are logged and turned into a "failed:" status string, so
    /// callers learn about failure only by reading the returned text.
    /// </summary>
    private async Task<string> StartSelectedAudioAsync(AudioSourceKind sourceKind, AudioEndpointDevice selectedDevice)
    {
        try
        {
            await _audioCaptureService.StartAsync(sourceKind, selectedDevice);
            AudioCaptureSnapshot snapshot = _audioCaptureService.GetSnapshot(sourceKind);
            ApplyAudioSnapshot(snapshot);
            // Prefers the device the service actually resolved, which can differ from the
            // requested one. It falls back to the requested device's name when the snapshot has no
            // selected device.
            string deviceName = snapshot.SelectedDevice?.DisplayName ?? selectedDevice.DisplayName;
            return DescribeSource(sourceKind) + " started on " + deviceName + ".";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Starting {AudioSource} audio failed.", sourceKind);
            // Reapplies the snapshot after a failure so that whatever state the service reached
            // before the exception is still shown in the view.
            ApplyAudioSnapshot(_audioCaptureService.GetSnapshot(sourceKind));
            return DescribeSource(sourceKind) + " failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Follows the same pattern as the audio start: start, apply snapshot, return status. A failure
    /// is logged, the snapshot is still applied, and the exception message is embedded in the
    /// returned text.
    /// </summary>
    private async Task<string> StartSelectedTranscriptionAsync(AudioSourceKind sourceKind, SpeechToTextSessionOptions options)
    {
        try
        {
            await _audioTranscriptionService.StartAsync(sourceKind, options);
            ApplyTranscriptionSnapshot(_audioTranscriptionService.GetSnapshot(sourceKind));
            return DescribeSource(sourceKind) + " transcription started.";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Starting {AudioSource} speech-to-text failed.", sourceKind);
            ApplyTranscriptionSnapshot(_audioTranscriptionService.GetSnapshot(sourceKind));
            return DescribeSource(sourceKind) + " transcription failed: " + exception.Message;
        }
    }

    private SpeechToTextSessionOptions CreateSpeechOptions(AudioSourceKind sourceKind)
    {
        // Builds the options from the view model's current speech settings, paired with the source
        // being started.
        return new SpeechToTextSessionOptions(sourceKind, EffectiveSpeechKey, SpeechRegion, SpeechEndpoint, SpeechLanguage);
    }

    private string BuildAudioRefreshStatus(AudioEndpointDevice? defaultMeetingDevice, AudioEndpointDevice? defaultMicrophoneDevice)
    {
        // Subtracts one from each list count, treating one entry as a non-endpoint option.
        // Math.Max keeps an empty list at 0 rather than -1. For example, a list of 3 entries
        // reports 2 outputs, and an empty list reports 0.
        int outputCount = Math.Max(0, MeetingAudioDevices.Count - 1);
        int microphoneCount = Math.Max(0, MicrophoneDevices.Count - 1);
        string status = $"Audio devices refreshed. Outputs: {outputCount}, microphones: {microphoneCount}. Default output: {DescribeDefaultDevice(defaultMeetingDevice)}. Default microphone: {DescribeDefaultDevice(defaultMicrophoneDevice)}.";
        // The warning is appended when either count is zero, even if the other source has
        // endpoints.
        if (outputCount == 0 || microphoneCount == 0)
        {
            status += " Windows reported no active endpoints for one or more sources.";
        }
        return status;
    }

    private string FormatAudioDiagnostics(AudioCaptureSnapshot snapshot, IReadOnlyCollection<AudioEndpointDevice> availableDevices)
    {
        string resolvedDeviceName = snapshot.SelectedDevice?.DisplayName ?? "None";
        AudioEndpointDevice requestedDevice = snapshot.RequestedDevice;
        // Counts only entries not flagged as the system-default option. This can differ from the
        // minus-one count used in the refresh status if the lists hold zero or several such
        // entries.
        int availableDeviceCount = availableDevices.Count((AudioEndpointDevice audioDevice) => !audioDevice.IsSystemDefaultOption);
        string nativeFormatName = snapshot.NativeFormat?.DisplayName ?? "Not started";
        AudioCaptureBackendDiagnostics backendDiagnostics = snapshot.Metrics.BackendDiagnostics;

        // Both endpoint ID lines prefer the ID reported by the backend and fall back to the device
        // object's ID when that is blank. Timestamps are converted to local time with millisecond
        // precision. Peak and RMS levels are printed with four decimals.
        var lines = new List<string>
        {
            "Requested endpoint: " + (requestedDevice?.DisplayName ?? "None"),
            "Requested endpoint ID: " + (string.IsNullOrWhiteSpace(backendDiagnostics.RequestedEndpointId) ? requestedDevice?.Id ?? "None" : backendDiagnostics.RequestedEndpointId),
            "Resolved capture endpoint: " + resolvedDeviceName,
            "Resolved endpoint ID: " + (string.IsNullOrWhiteSpace(backendDiagnostics.ResolvedEndpointId) ? snapshot.SelectedDevice?.Id ?? "None" : backendDiagnostics.ResolvedEndpointId),
            "Endpoint friendly name: " + (string.IsNullOrWhiteSpace(backendDiagnostics.FriendlyName) ? "None" : backendDiagnostics.FriendlyName),
            "Device friendly name: " + (string.IsNullOrWhiteSpace(backendDiagnostics.DeviceFriendlyName) ? "None" : backendDiagnostics.DeviceFriendlyName),
            "Endpoint data flow/state: " + (string.IsNullOrWhiteSpace(backendDiagnostics.EndpointDataFlow) ? "None" : backendDiagnostics.EndpointDataFlow) + " / " + (string.IsNullOrWhiteSpace(backendDiagnostics.EndpointState) ? "None" : backendDiagnostics.EndpointState),
            "Capture implementation: " + (string.IsNullOrWhiteSpace(backendDiagnostics.CaptureImplementation) ? "Not started" : backendDiagnostics.CaptureImplementation),
            "State: " + snapshot.StatusText,
            $"Available devices: {availableDeviceCount}",
            "Native format: " + nativeFormatName,
            "Capture started: " + (backendDiagnostics.StartedAt?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "None"),
            $"DataAvailable callbacks: {backendDiagnostics.DataAvailableCallbackCount}",
            "Last callback: " + (backendDiagnostics.LastDataAvailableAt?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "None"),
            $"Last callback bytes: {backendDiagnostics.LastDataAvailableByteCount}",
            $"DataAvailable bytes: {backendDiagnostics.TotalDataAvailableBytes}",
            $"Native peak/RMS: {backendDiagnostics.NativeSampleLevel.Peak:F4} / {backendDiagnostics.NativeSampleLevel.Rms:F4}",
            $"Canonical peak/RMS: {snapshot.Metrics.CanonicalSampleLevel.Peak:F4} / {snapshot.Metrics.CanonicalSampleLevel.Rms:F4}",
            "Canonical format: " + snapshot.CanonicalFormat.DisplayName,
            $"Frames captured: {snapshot.Metrics.FramesCaptured}",
            $"Frames delivered: {snapshot.Metrics.FramesDelivered}",
            $"Frames dropped: {snapshot.Metrics.FramesDropped}",
            $"Bytes captured: {snapshot.Metrics.BytesCaptured}",
            $"Discontinuities: {snapshot.Metrics.AudioDiscontinuities}",
            $"Queue depth: {snapshot.Metrics.QueueDepth}",
            "Last frame: " + (snapshot.Metrics.LastFrameTimestamp?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "None"),
            "Last device event: " + (string.IsNullOrWhiteSpace(snapshot.Metrics.LastDeviceEvent) ? "None" : snapshot.Metrics.LastDeviceEvent),
            "Capture stop/fault: " + (string.IsNullOrWhiteSpace(backendDiagnostics.StopReason) ? "None" : backendDiagnostics.StopReason),
            "Last error: " + (string.IsNullOrWhiteSpace(snapshot.Metrics.LastError) ? "None" : snapshot.Metrics.LastError)
        };
        // Recovery lines are added only when a recovery snapshot is stored for this source kind.
        // Otherwise the text ends at the "Last error" line.
        if (_audioRecoverySnapshots.TryGetValue(snapshot.SourceKind, out var recovery))
        {
            // The requested endpoint ID is printed as stored, with no "None" fallback. The
            // duration line keeps its "ms" suffix even when no duration exists, giving "None ms".
            lines.AddRange(new[]{
                "Recovery selection mode: " + (recovery.UsesSystemDefault ? "System default" : "Explicit endpoint ID"),
                "Recovery requested endpoint ID: " + recovery.RequestedEndpointId,
                "Recovery previous/new resolved IDs: " + (recovery.PreviousResolvedEndpointId ?? "None") + " / " + (recovery.ResolvedEndpointId ?? "None"),
                "Recovery notification: " + (string.IsNullOrWhiteSpace(recovery.LastNotification) ? "None" : recovery.LastNotification),
                "Recovery notification endpoint ID: " + (recovery.NotificationEndpointId ?? "None"),
                $"Recovery generation/state: {recovery.Generation} / {recovery.State}",
                $"Recovery attempts: {recovery.AttemptCount}",
                "Recovery first/last attempt: " + (recovery.FirstAttemptAt?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "None") + " / " + (recovery.LastAttemptAt?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "None"),
                "Recovery duration: " + (recovery.ReconnectDuration?.TotalMilliseconds.ToString("F0") ?? "None") + " ms",
                "Recovery failure: " + (string.IsNullOrWhiteSpace(recovery.LastFailureReason) ? "None" : recovery.LastFailureReason),
                "Recovery result: " + (string.IsNullOrWhiteSpace(recovery.LastResult) ? "None" : recovery.LastResult)});
        }

        // Joins the lines with the platform newline and adds no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Reads only the snapshot passed in, so no view-model state is involved. Source, provider,
    /// language and state are printed as-is, while the optional metrics fall back to "None".
    /// </summary>
    private static string FormatTranscriptionDiagnostics(AudioTranscriptionSnapshot snapshot)
    {
        string[] lines =
        {
            "Source: " + snapshot.SourceLabel,
            "Provider: " + snapshot.ProviderName,
            "Language: " + snapshot.Language,
            "State: " + snapshot.StatusText,
            $"Frames received: {snapshot.Metrics.FramesReceived}",
            $"Frames sent: {snapshot.Metrics.FramesSent}",
            $"Frames dropped: {snapshot.Metrics.FramesDropped}",
            $"Transcripts: {snapshot.Metrics.TranscriptsReceived}",
            "Last audio frame: " + (snapshot.Metrics.LastAudioFrameTimestamp?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "None"),
            "Last transcript: " + (snapshot.Metrics.LastTranscriptTimestamp?.ToLocalTime().ToString("HH:mm:ss.fff") ?? "None"),
            "Last transcript type: " + (string.IsNullOrWhiteSpace(snapshot.Metrics.LastTranscriptEventType) ? "None" : snapshot.Metrics.LastTranscriptEventType),
            "Latest text: " + (string.IsNullOrWhiteSpace(snapshot.Metrics.LastTranscriptText) ? "None" : snapshot.Metrics.LastTranscriptText),
            "Last provider event: " + (string.IsNullOrWhiteSpace(snapshot.Metrics.LastProviderEvent) ? "None" : snapshot.Metrics.LastProviderEvent),
            "Last error: " + (string.IsNullOrWhiteSpace(snapshot.Metrics.LastError) ? "None" : snapshot.Metrics.LastError)
        };
        return string.Join(Environment.NewLine, lines);
    }

    private static string DescribeDefaultDevice(AudioEndpointDevice? defaultDevice)
    {
        // Shared by both default-device entries in the refresh status, so a missing default shows
        // as "None".
        return defaultDevice?.DisplayName ?? "None";
    }

    private static string DescribeSource(AudioSourceKind sourceKind)
    {
        // Every kind other than RemoteMeetingAudio is labelled "Microphone", including any kind added
        // later.
        if (sourceKind != AudioSourceKind.RemoteMeetingAudio)
        {
            return "Microphone";
        }
        return "Meeting Audio";
    }

    /// <summary>
    /// Only the exact, case-sensitive string "USER_MICROPHONE" maps to Microphone. Every other
    /// value, including null, empty or lower-case text, becomes Unknown.
    /// </summary>
    private static AudioSource ParseAudioSource(string value)
    {
        if (value != "USER_MICROPHONE")
        {
            return AudioSource.Unknown;
        }
        return AudioSource.Microphone;
    }

    /// <summary>
    /// Any string not listed, including null or empty, is treated as FinalTranscript rather than
    /// being rejected.
    /// </summary>
    private static TranscriptEventType ParseEventType(string value)
    {
        return value switch
        {
            "SPEECH_STARTED" => TranscriptEventType.SpeechStarted,
            "PARTIAL_TRANSCRIPT" => TranscriptEventType.PartialTranscript,
            "SPEECH_ENDED" => TranscriptEventType.SpeechEnded,
            "TRANSCRIPT_CORRECTED" => TranscriptEventType.TranscriptCorrected,
            _ => TranscriptEventType.FinalTranscript,
        };
    }

    /// <summary>
    /// Compares against the most recently stored meeting snapshot, so the answer is only as current
    /// as the last update of _latestMeetingSnapshot.
    /// </summary>
    private bool IsActiveSelectedQuestion(MeetingQuestionSnapshot question)
    {
        return question.Id == _latestMeetingSnapshot.ActiveQuestionId;
    }

    /// <summary>
    /// Immutable display row with value equality: two items are equal when area, state and detail
    /// all match.
    /// </summary>
    public sealed record MeetingReadinessDisplayItem(string Area, string State, string Detail);
    /// <summary>
    /// Immutable option pairing a profile ID with its display name; equality compares both values.
    /// </summary>
    public sealed record ProfileSelectionOption(string ProfileId, string DisplayName);
}
