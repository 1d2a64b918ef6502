/*
 * Lists and resolves Windows audio endpoints through NAudio's Core Audio enumerator, and relays
 * endpoint notifications as DevicesChanged events. One MMDeviceEnumerator lives as long as the
 * service, and a nested notification client is registered on it in the constructor. Dispose
 * unregisters that client before disposing the enumerator. Source kinds map to capture or render
 * data flows, and each MMDevice is copied into an AudioEndpointDevice and then disposed. Failures
 * other than cancellation are rethrown as InvalidOperationException, with a message naming
 * microphone or output.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace MeetingQuestionAssistant.Infrastructure.Audio;

public sealed class WindowsAudioDeviceService : IAudioDeviceService, IDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly NotificationClient _notificationClient;
    private bool _disposed;

    public WindowsAudioDeviceService()
    {
        // The client keeps a reference back to this service so that its callbacks can raise
        // DevicesChanged through PublishDeviceChanged.
        _notificationClient = new NotificationClient(this);
        _enumerator.RegisterEndpointNotificationCallback(_notificationClient);
    }

    public event EventHandler<AudioDeviceChangedEventArgs>? DevicesChanged;

    public Task<IReadOnlyList<AudioEndpointDevice>> ListDevicesAsync(
        AudioSourceKind sourceKind,
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The list always starts with the SystemDefault entry, followed by each active
            // endpoint of the matching flow. With two active microphones, a LocalMicrophone
            // request returns three entries, and the real default among them is also flagged
            // isDefault.
            var devices = new List<AudioEndpointDevice>
            {
                AudioEndpointDevice.SystemDefault(sourceKind)
            };

            var dataFlow = ToDataFlow(sourceKind);
            // The default ID is read once, before enumeration, and compared without regard to
            // case. When no default exists it is null, and no endpoint is flagged.
            var defaultId = GetDefaultId(dataFlow);

            foreach (var device in _enumerator.EnumerateAudioEndPoints(dataFlow, DeviceState.Active))
            {
                // As in ResolveDefaultDeviceAsync, each device is disposed once its values are copied.
                using var endpoint = device;
                // Cancellation is checked for each endpoint, so a cancelled call stops partway
                // through and the partial list is dropped.
                cancellationToken.ThrowIfCancellationRequested();
                devices.Add(ToEndpointDevice(
                    device,
                    sourceKind,
                    string.Equals(device.ID, defaultId, StringComparison.OrdinalIgnoreCase)));
            }

            // All the work runs synchronously, so the returned task is already complete.
            return Task.FromResult<IReadOnlyList<AudioEndpointDevice>>(devices);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers can tell it apart from enumeration
            // failures, which are wrapped below.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to enumerate active {DescribeSource(sourceKind)} endpoints: {ex.Message}",
                ex);
        }
    }

    public Task<AudioEndpointDevice?> ResolveDefaultDeviceAsync(
        AudioSourceKind sourceKind,
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var dataFlow = ToDataFlow(sourceKind);
            // The existence check comes first, so a machine without a default endpoint for this
            // flow yields null instead of reaching the catch block.
            if (!_enumerator.HasDefaultAudioEndpoint(dataFlow, Role.Multimedia))
            {
                return Task.FromResult<AudioEndpointDevice?>(null);
            }

            using var device = _enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia);
            return Task.FromResult<AudioEndpointDevice?>(ToEndpointDevice(device, sourceKind, isDefault: true));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to resolve the Windows default {DescribeSource(sourceKind)} endpoint: {ex.Message}",
                ex);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before unregistering, so a second call returns early even if an earlier
        // cleanup step threw.
        _disposed = true;
        // The callback is removed while the enumerator is still undisposed.
        _enumerator.UnregisterEndpointNotificationCallback(_notificationClient);
        _enumerator.Dispose();
    }

    /// <summary>
    /// Every kind other than RemoteMeetingAudio maps to Capture, so new source kinds default to
    /// microphone endpoints.
    /// </summary>
    internal static DataFlow ToDataFlow(AudioSourceKind sourceKind) =>
        sourceKind != AudioSourceKind.RemoteMeetingAudio
            ? DataFlow.Capture
            : DataFlow.Render;

    /// <summary>
    /// Render maps back to RemoteMeetingAudio and Capture to LocalMicrophone. Any other flow, such
    /// as All, yields null, so that event carries no source kind.
    /// </summary>
    internal static AudioSourceKind? FromDataFlow(DataFlow dataFlow)
    {
        return dataFlow switch
        {
            DataFlow.Render => AudioSourceKind.RemoteMeetingAudio,
            DataFlow.Capture => AudioSourceKind.LocalMicrophone,
            _ => null
        };
    }

    /// <summary>
    /// Role is always Console and the final flag always false, whatever the device. The active flag
    /// and the state both come from device.State. The caller keeps ownership of the MMDevice and
    /// disposes it.
    /// </summary>
    internal static AudioEndpointDevice ToEndpointDevice(MMDevice device, AudioSourceKind sourceKind, bool isDefault)
    {
        return new AudioEndpointDevice(
            device.ID,
            device.FriendlyName,
            sourceKind,
            isDefault,
            device.State == DeviceState.Active,
            ToDeviceState(device.State),
            AudioEndpointRole.Console,
            false);
    }

    /// <summary>
    /// Follows the same check-then-get order as ResolveDefaultDeviceAsync, keeping only the ID and
    /// disposing the device.
    /// </summary>
    private string? GetDefaultId(DataFlow dataFlow)
    {
        if (!_enumerator.HasDefaultAudioEndpoint(dataFlow, Role.Multimedia))
        {
            return null;
        }

        using var device = _enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia);
        return device.ID;
    }

    /// <summary>
    /// Any state value not listed, including combined flags, becomes Unknown.
    /// </summary>
    private static AudioDeviceState ToDeviceState(DeviceState state)
    {
        return state switch
        {
            DeviceState.Active => AudioDeviceState.Active,
            DeviceState.Disabled => AudioDeviceState.Disabled,
            DeviceState.NotPresent => AudioDeviceState.NotPresent,
            DeviceState.Unplugged => AudioDeviceState.Unplugged,
            _ => AudioDeviceState.Unknown
        };
    }

    private void PublishDeviceChanged(
        AudioSourceKind? sourceKind,
        AudioDeviceNotificationType notificationType,
        string? endpointId,
        string? description)
    {
        // With no subscribers the null-conditional skips the call, so nothing is raised.
        DevicesChanged?.Invoke(
            this,
            new AudioDeviceChangedEventArgs(sourceKind, notificationType, endpointId, description));
    }

    /// <summary>
    /// Uses the same rule as ToDataFlow, so error wording matches the flow actually used.
    /// </summary>
    private static string DescribeSource(AudioSourceKind sourceKind) =>
        sourceKind != AudioSourceKind.RemoteMeetingAudio ? "microphone" : "output";

    private sealed class NotificationClient : IMMNotificationClient
    {
        private readonly WindowsAudioDeviceService _owner;

        public NotificationClient(WindowsAudioDeviceService owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Only the default-change callback receives a data flow, so state, add, remove and
        /// property notifications leave the source kind null.
        /// </summary>
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            _owner.PublishDeviceChanged(
                null,
                AudioDeviceNotificationType.DeviceStateChanged,
                deviceId,
                $"Device state changed: {newState}");
        }

        public void OnDeviceAdded(string pwstrDeviceId)
        {
            _owner.PublishDeviceChanged(null, AudioDeviceNotificationType.Added, pwstrDeviceId, "Device added.");
        }

        public void OnDeviceRemoved(string deviceId)
        {
            _owner.PublishDeviceChanged(null, AudioDeviceNotificationType.Removed, deviceId, "Device removed.");
        }

        /// <summary>
        /// Changes are not filtered by role, so a default change is published for whichever role
        /// the callback reports, with the role named only in the text.
        /// </summary>
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            _owner.PublishDeviceChanged(
                FromDataFlow(flow),
                AudioDeviceNotificationType.DefaultChanged,
                defaultDeviceId,
                $"Default {flow} device changed for {role}.");
        }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
            // Every property change is published, and the property key is not passed on.
            _owner.PublishDeviceChanged(null, AudioDeviceNotificationType.PropertyChanged, pwstrDeviceId, "Device property changed.");
        }
    }
}
