namespace MeetingQuestionAssistant.Core.Models;

/// <summary>The meeting's audio (what the speakers play) or the user's own microphone.</summary>
public enum AudioSourceKind
{
    RemoteMeetingAudio,
    LocalMicrophone
}

public enum AudioEndpointRole
{
    Console
}

public enum AudioDeviceState
{
    Active,
    Disabled,
    NotPresent,
    Unplugged,
    Unknown
}

public enum AudioDeviceNotificationType
{
    DeviceStateChanged,
    Added,
    Removed,
    DefaultChanged,
    PropertyChanged
}

public sealed record AudioEndpointDevice(
    string Id,
    string FriendlyName,
    AudioSourceKind SourceKind,
    bool IsDefault,
    bool IsActive,
    AudioDeviceState State,
    AudioEndpointRole Role,
    bool IsSystemDefaultOption)
{
    public string DisplayName => FriendlyName;

    /// <summary>The entry that follows whatever Windows currently uses as the default endpoint.</summary>
    public static AudioEndpointDevice SystemDefault(AudioSourceKind sourceKind) => new(
        // The id is saved in the settings and matched on restore, so it must never change.
        "system-default",
        sourceKind == AudioSourceKind.LocalMicrophone ? "Windows default microphone" : "Windows default speaker",
        sourceKind,
        IsDefault: true,
        IsActive: true,
        AudioDeviceState.Active,
        AudioEndpointRole.Console,
        IsSystemDefaultOption: true);
}

/// <summary>A null SourceKind means the notification may concern either source.</summary>
public sealed class AudioDeviceChangedEventArgs(
    AudioSourceKind? sourceKind,
    AudioDeviceNotificationType notificationType,
    string? endpointId,
    string? description) : EventArgs
{
    public AudioSourceKind? SourceKind { get; } = sourceKind;
    public AudioDeviceNotificationType NotificationType { get; } = notificationType;
    public string? EndpointId { get; } = endpointId;
    public string Description { get; } = description ?? string.Empty;
}
