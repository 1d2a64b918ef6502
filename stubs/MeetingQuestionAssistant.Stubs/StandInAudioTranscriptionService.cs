using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Stubs;

/// <summary>
/// STAND-IN for cloud speech-to-text (Azure Speech, whose SDK is not served here). A session
/// "connects" when the options carry a key and a region or endpoint, so the live path runs, but it
/// recognizes nothing and never raises a transcript; its provider name says so.
/// </summary>
public sealed class StandInAudioTranscriptionService : IAudioTranscriptionService
{
    private const string ProviderName = "Speech-to-text stand-in (recognizes nothing)";
    private readonly object _gate = new();
    private readonly Dictionary<AudioSourceKind, AudioTranscriptionSnapshot> _snapshots = [];

    public event EventHandler<AudioTranscriptionChangedEventArgs>? TranscriptionChanged;

    public event EventHandler<SpeechToTextTranscriptEventArgs>? TranscriptReceived
    {
        add { }
        remove { }
    }

    public AudioTranscriptionSnapshot GetSnapshot(AudioSourceKind sourceKind)
    {
        lock (_gate)
        {
            return _snapshots.GetValueOrDefault(sourceKind)
                ?? new AudioTranscriptionSnapshot(sourceKind, SpeechToTextConnectionState.Stopped, "Not started") { ProviderName = ProviderName };
        }
    }

    public Task StartAsync(AudioSourceKind sourceKind, SpeechToTextSessionOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var error = string.IsNullOrWhiteSpace(options.Key)
            ? "No speech key is set."
            : string.IsNullOrWhiteSpace(options.Region) && string.IsNullOrWhiteSpace(options.Endpoint)
                ? "Set a speech region or endpoint."
                : string.Empty;
        Record(error.Length == 0
            ? new AudioTranscriptionSnapshot(sourceKind, SpeechToTextConnectionState.Connected, "Connected (recognizes nothing)")
            {
                ProviderName = ProviderName,
                Language = options.Language,
                Metrics = new AudioTranscriptionMetrics { LastProviderEvent = "Session started" }
            }
            : new AudioTranscriptionSnapshot(sourceKind, SpeechToTextConnectionState.Error, error)
            {
                ProviderName = ProviderName,
                Language = options.Language,
                Metrics = new AudioTranscriptionMetrics { LastError = error }
            });
        return Task.CompletedTask;
    }

    public Task StopAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default)
    {
        var current = GetSnapshot(sourceKind);
        if (current.State != SpeechToTextConnectionState.Stopped)
        {
            Record(current with { State = SpeechToTextConnectionState.Stopped, StatusText = "Stopped" });
        }

        return Task.CompletedTask;
    }

    public async Task StopAllAsync()
    {
        foreach (var sourceKind in Enum.GetValues<AudioSourceKind>())
        {
            await StopAsync(sourceKind);
        }
    }

    // It takes in no audio, so there is nothing to stop feeding.
    public void CancelAudioIntakeSynchronously()
    {
    }

    private void Record(AudioTranscriptionSnapshot snapshot)
    {
        lock (_gate)
        {
            _snapshots[snapshot.SourceKind] = snapshot;
        }

        TranscriptionChanged?.Invoke(this, new AudioTranscriptionChangedEventArgs(snapshot));
    }
}
