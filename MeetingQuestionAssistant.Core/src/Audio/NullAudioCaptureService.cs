/*
 * Stands in for live audio capture: every source reports a stopped snapshot with a fixed
 * explanation. Start and stop calls finish at once without touching any device.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Audio;

/// <summary>For sessions without live audio: never captures, so a start leaves the source stopped.</summary>
public sealed class NullAudioCaptureService : IAudioCaptureService
{
    /// <summary>
    /// The empty accessors discard every handler, so subscribers are never called and the stopped
    /// state never changes.
    /// </summary>
    public event EventHandler<AudioCaptureChangedEventArgs>? CaptureChanged { add { } remove { } }

    public AudioCaptureSnapshot GetSnapshot(AudioSourceKind sourceKind) =>
        new(sourceKind, AudioCaptureState.Stopped, "Audio capture is not available in this mode.");

    public Task StartAsync(AudioSourceKind sourceKind, AudioEndpointDevice device, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAllAsync() => Task.CompletedTask;
}
