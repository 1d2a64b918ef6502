/*
 * Stands in for device enumeration when no live audio is used. Each listing holds one
 * system-default entry for the requested source kind, and nothing ever resolves to a concrete
 * default.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Audio;

/// <summary>For sessions without live audio: only the system-default entry, and no default device behind it.</summary>
public sealed class NullAudioDeviceService : IAudioDeviceService
{
    public event EventHandler<AudioDeviceChangedEventArgs>? DevicesChanged { add { } remove { } }

    public Task<IReadOnlyList<AudioEndpointDevice>> ListDevicesAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<AudioEndpointDevice>>([AudioEndpointDevice.SystemDefault(sourceKind)]);

    /// <summary>
    /// Null tells callers there is no concrete default device to fall back to, even though the
    /// listing offers the system-default entry.
    /// </summary>
    public Task<AudioEndpointDevice?> ResolveDefaultDeviceAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default) =>
        Task.FromResult<AudioEndpointDevice?>(null);
}
