/*
 * Watches device notifications and capture faults for the remote meeting audio and the local
 * microphone. After a failure or device change, it stops and rebuilds that source's capture
 * backend and speech-to-text session. Start records both selections and subscribes to the events.
 * A relevant event goes through a 350 ms debounce for its source, after which StartRecoveryCycle
 * launches RecoverAsync, which tears both services down and then makes up to five start attempts
 * with growing waits. Each source keeps its own Domain state, and a generation number lets a later
 * Start or cycle make older attempts exit. StopAsync cancels everything through one linked session
 * token, waits briefly for running recoveries, and every change is published as a snapshot event
 * and logged.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.Services;

public sealed class LiveAudioRecoveryCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Each notification for a source within this window restarts its timer, so a burst of endpoint
    /// events produces a single recovery cycle.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// Wait before each attempt: the first runs straight after teardown, and the fifth starts about
    /// 13 seconds later (0+1+2+4+6), plus the time the failed attempts themselves took.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(6)
    ];

    private readonly IAudioDeviceService _devices;
    private readonly IAudioCaptureService _capture;
    private readonly IAudioTranscriptionService _transcription;
    private readonly ILogger _logger;
    /// <summary>
    /// Parent of every debounce and recovery source, so cancelling it ends all pending timers and
    /// recoveries at once.
    /// </summary>
    private CancellationTokenSource? _sessionCancellation;
    /// <summary>
    /// Handlers and recovery attempts do nothing while this is false, which is before Start
    /// finishes and from the first step of StopAsync.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Both sources get a domain up front, so lookups by either kind always find one.
    /// </summary>
    private readonly Dictionary<AudioSourceKind, Domain> _domains = new()
    {
        [AudioSourceKind.RemoteMeetingAudio] = new(AudioSourceKind.RemoteMeetingAudio),
        [AudioSourceKind.LocalMicrophone] = new(AudioSourceKind.LocalMicrophone)
    };

    public LiveAudioRecoveryCoordinator(
        IAudioDeviceService devices,
        IAudioCaptureService capture,
        IAudioTranscriptionService transcription,
        ILogger logger)
    {
        _devices = devices;
        _capture = capture;
        _transcription = transcription;
        _logger = logger;
    }

    /// <summary>
    /// Can be raised from a thread-pool thread, because debounce timers and recovery attempts run
    /// off the caller's thread.
    /// </summary>
    public event EventHandler<LiveAudioRecoveryChangedEventArgs>? RecoveryChanged;

    public void Start(
        AudioEndpointDevice remoteSelection,
        AudioEndpointDevice microphoneSelection,
        SpeechToTextSessionOptions remoteOptions,
        SpeechToTextSessionOptions microphoneOptions,
        CancellationToken sessionCancellation)
    {
        // Unsubscribing first keeps a repeated Start from attaching each handler twice.
        StopSubscriptions();
        // The linked source lets StopAsync cancel debounce timers and recoveries without
        // cancelling the caller's token. A source left by a Start without StopAsync is cancelled
        // and released first, so its timers and recoveries end with it.
        _sessionCancellation?.Cancel();
        _sessionCancellation?.Dispose();
        _sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionCancellation);
        // Configure advances each generation, so an attempt still running from an earlier session
        // exits at its next generation check.
        Configure(_domains[AudioSourceKind.RemoteMeetingAudio], remoteSelection, remoteOptions);
        Configure(_domains[AudioSourceKind.LocalMicrophone], microphoneSelection, microphoneOptions);
        _devices.DevicesChanged += OnDevicesChanged;
        _capture.CaptureChanged += OnCaptureChanged;
        // Set last, so handlers ignore notifications until both domains are configured.
        _active = true;
    }

    public async Task StopAsync()
    {
        // Cleared first, so a debounce that fires during shutdown is coalesced instead of starting
        // a new cycle.
        _active = false;
        StopSubscriptions();
        _sessionCancellation?.Cancel();
        foreach (var domain in _domains.Values)
        {
            domain.DebounceCancellation?.Cancel();
            domain.RecoveryCancellation?.Cancel();
        }

        // Finished tasks are included too; WhenAll returns at once for them.
        var pending = _domains.Values.Select(domain => domain.RecoveryTask).Where(task => task is not null).Cast<Task>().ToArray();
        if (pending.Length > 0)
        {
            // Gives running recoveries at most two seconds; on timeout or cancellation shutdown
            // carries on without them.
            try { await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception exception) when (exception is OperationCanceledException or TimeoutException) { }
        }
        // Both sources are published as Stopped however their last recovery ended.
        foreach (var domain in _domains.Values)
        {
            domain.State = LiveAudioRecoveryState.Stopped;
            domain.LastResult = "Recovery cancelled by session end.";
            Publish(domain);
        }
        _sessionCancellation?.Dispose();
        _sessionCancellation = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>
    /// Resets a domain for a new session. The resolved endpoint is taken from the capture service's
    /// snapshot at the time Start runs.
    /// </summary>
    private void Configure(Domain domain, AudioEndpointDevice selection, SpeechToTextSessionOptions options)
    {
        // Advancing the generation invalidates any recovery attempt left from an earlier session.
        domain.Generation++;
        domain.Selection = selection;
        domain.Options = options;
        domain.State = LiveAudioRecoveryState.Capturing;
        domain.PreviousResolvedEndpointId = null;
        domain.ResolvedEndpointId = _capture.GetSnapshot(domain.SourceKind).SelectedDevice?.Id;
        domain.AttemptCount = 0;
        domain.FirstAttemptAt = null;
        domain.LastAttemptAt = null;
        domain.LastFailureReason = string.Empty;
        domain.LastResult = "Initial capture and Azure session are active.";
        Publish(domain);
    }

    private void OnDevicesChanged(object? sender, AudioDeviceChangedEventArgs args)
    {
        // Plain device state changes never trigger recovery.
        if (!_active || args.NotificationType == AudioDeviceNotificationType.DeviceStateChanged) return;
        foreach (var domain in _domains.Values)
        {
            // A notification tagged with a source kind concerns only that domain; an untagged one
            // is checked against both.
            if (args.SourceKind is { } source && source != domain.SourceKind) continue;
            // A specific selection reacts only to notifications for its exact endpoint ID,
            // compared ordinally.
            if (!domain.Selection!.IsSystemDefaultOption && !string.Equals(args.EndpointId, domain.Selection.Id, StringComparison.Ordinal)) continue;
            // A healthy default selection reacts only to default changes or to news about the
            // endpoint in use; once not Capturing, any notification for the source counts.
            // Example: the default mic is capturing endpoint A and a notification about endpoint B
            // arrives, so it is skipped; in WaitingForDefaultDevice the same event schedules
            // recovery.
            if (domain.Selection.IsSystemDefaultOption &&
                args.NotificationType != AudioDeviceNotificationType.DefaultChanged &&
                domain.State == LiveAudioRecoveryState.Capturing &&
                !string.Equals(args.EndpointId, domain.ResolvedEndpointId, StringComparison.Ordinal))
            {
                continue;
            }
            domain.LastNotification = $"{args.NotificationType}: {args.Description}";
            domain.NotificationEndpointId = args.EndpointId;
            ScheduleDebounced(domain, "Relevant Windows endpoint notification.");
        }
    }
    private void OnCaptureChanged(object? sender, AudioCaptureChangedEventArgs args)
    {
        // Only faults start recovery; other capture state changes are ignored.
        if (!_active || args.Snapshot.State != AudioCaptureState.Faulted) return;
        var domain = _domains[args.Snapshot.SourceKind];
        domain.LastFailureReason = args.Snapshot.Metrics.LastError.DefaultIfEmpty("Capture backend reported a device failure.");
        ScheduleDebounced(domain, "Capture fault triggered recovery.");
    }

    /// <summary>
    /// Restarts the domain's debounce timer by cancelling the previous source, so only the last
    /// notification of a burst reaches StartRecoveryCycle. Example: notifications at 0, 200 and 400
    /// ms start one cycle at about 750 ms.
    /// </summary>
    private void ScheduleDebounced(Domain domain, string result)
    {
        domain.DebounceCancellation?.Cancel();
        domain.DebounceCancellation?.Dispose();
        // Linked to the session token so StopAsync also aborts pending timers.
        domain.DebounceCancellation = CancellationTokenSource.CreateLinkedTokenSource(_sessionCancellation!.Token);
        domain.LastResult = result;
        var token = domain.DebounceCancellation.Token;
        // Runs on the thread pool so the notification handler returns at once.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(DebounceDelay, token); StartRecoveryCycle(domain); }
            catch (OperationCanceledException) { /* A newer notification supersedes this timer. */ }
        });
    }

    private void StartRecoveryCycle(Domain domain)
    {
        // A notification during a running recovery does not start a second one; that cycle
        // re-checks device availability before each attempt.
        if (!_active || domain.RecoveryTask is { IsCompleted: false })
        {
            domain.LastResult = "Notification coalesced into the active recovery operation.";
            Publish(domain);
            return;
        }
        // The previous recovery has completed at this point, so its source can be released.
        domain.RecoveryCancellation?.Dispose();
        domain.RecoveryCancellation = CancellationTokenSource.CreateLinkedTokenSource(_sessionCancellation!.Token);
        // Taken by the new cycle; a later Configure or cycle changes it and makes this one exit.
        var generation = ++domain.Generation;
        domain.AttemptCount = 0;
        domain.FirstAttemptAt = DateTimeOffset.UtcNow;
        domain.State = LiveAudioRecoveryState.Reconnecting;
        Publish(domain);
        // Kept so later notifications can coalesce into it and StopAsync can await it.
        domain.RecoveryTask = RecoverAsync(domain, generation, domain.RecoveryCancellation.Token);
    }

    /// <summary>
    /// Ends in Capturing on success, in Failed or WaitingForSpecificDevice once attempts run out,
    /// or in Stopped when cancelled.
    /// </summary>
    private async Task RecoverAsync(Domain domain, long generation, CancellationToken cancellationToken)
    {
        try
        {
            // Records the endpoint in use before teardown, falling back to the last one recovery
            // resolved.
            domain.PreviousResolvedEndpointId = _capture.GetSnapshot(domain.SourceKind).SelectedDevice?.Id ?? domain.ResolvedEndpointId;
            // Transcription is stopped before capture, so the session never reads from a capture
            // backend that has already been torn down. Like the cleanup below, teardown is
            // best-effort: a failed stop is reported and the retries still run.
            try { await _transcription.StopAsync(domain.SourceKind, cancellationToken); }
            catch (Exception exception) when (exception is not OperationCanceledException) { domain.LastFailureReason = exception.Message; }
            try { await _capture.StopAsync(domain.SourceKind, cancellationToken); }
            catch (Exception exception) when (exception is not OperationCanceledException) { domain.LastFailureReason = exception.Message; }
            domain.LastResult = "Old Azure session and capture backend stopped/disposed.";
            Publish(domain);

            foreach (var delay in RetryDelays)
            {
                // A zero delay skips Task.Delay, so the first attempt follows teardown directly.
                if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Exits without publishing when the session has stopped or a newer Configure or
                // cycle owns the domain.
                if (!_active || generation != domain.Generation) return;
                domain.AttemptCount++;
                domain.LastAttemptAt = DateTimeOffset.UtcNow;
                try
                {
                    // A missing endpoint still uses up an attempt, but nothing is started and the
                    // loop moves on to the next wait.
                    if (!await DesiredEndpointIsAvailableAsync(domain, cancellationToken))
                    {
                        domain.State = domain.Selection!.IsSystemDefaultOption ? LiveAudioRecoveryState.WaitingForDefaultDevice : LiveAudioRecoveryState.WaitingForSpecificDevice;
                        domain.LastFailureReason = domain.Selection.IsSystemDefaultOption ? "Windows does not currently report an active default endpoint." : "The exact selected endpoint ID is not active.";
                        Publish(domain); continue;
                    }
                    // Capture starts before transcription, the reverse of teardown, so the new
                    // session has a running backend to read from.
                    await _capture.StartAsync(domain.SourceKind, domain.Selection!, cancellationToken);
                    var capture = _capture.GetSnapshot(domain.SourceKind);
                    // Each start is confirmed through the service's snapshot, so one that returns
                    // without reaching the expected state is handled like a thrown failure.
                    if (capture.State != AudioCaptureState.Capturing) throw new InvalidOperationException("Fresh capture backend did not enter Capturing state.");
                    await _transcription.StartAsync(domain.SourceKind, domain.Options!, cancellationToken);
                    var azure = _transcription.GetSnapshot(domain.SourceKind);
                    if (azure.State != SpeechToTextConnectionState.Connected) throw new InvalidOperationException("Fresh Azure source session did not connect.");
                    // Records the endpoint the new backend actually opened; under the default
                    // option it can differ from PreviousResolvedEndpointId.
                    domain.ResolvedEndpointId = capture.SelectedDevice?.Id;
                    domain.State = LiveAudioRecoveryState.Capturing;
                    domain.LastFailureReason = string.Empty;
                    domain.LastResult = "Fresh backend created/started; Azure source restarted; recovery succeeded.";
                    // Measured from the cycle start in StartRecoveryCycle, so it includes teardown
                    // and all waits.
                    domain.ReconnectDuration = DateTimeOffset.UtcNow - domain.FirstAttemptAt;
                    Publish(domain);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                {
                    // Cancellation was rethrown above to reach the outer handler; any other
                    // failure lands here, and whatever partly started is stopped before the next
                    // attempt.
                    domain.LastFailureReason = exception.Message;
                    domain.State = LiveAudioRecoveryState.Reconnecting;
                    domain.LastResult = "Recovery attempt failed; old generations remain invalidated.";
                    Publish(domain);
                    // No token is passed, so a partly started service is still stopped if the
                    // session is cancelled meanwhile.
                    try { await _transcription.StopAsync(domain.SourceKind, CancellationToken.None); } catch { /* cleanup is best-effort */ }
                    try { await _capture.StopAsync(domain.SourceKind, CancellationToken.None); } catch { /* cleanup is best-effort */ }
                }
            }
            // Reached when every attempt failed or found no endpoint. A specific selection keeps
            // waiting, a default one is marked Failed; a later notification can still start a new
            // cycle for either.
            domain.State = domain.Selection!.IsSystemDefaultOption ? LiveAudioRecoveryState.Failed : LiveAudioRecoveryState.WaitingForSpecificDevice;
            domain.LastResult = "Bounded recovery exhausted; later endpoint notifications may start a fresh cycle.";
            domain.ReconnectDuration = DateTimeOffset.UtcNow - domain.FirstAttemptAt;
            Publish(domain);
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation during teardown, a wait or an attempt.
            domain.State = LiveAudioRecoveryState.Stopped;
            domain.LastResult = "Recovery cancelled; stale callbacks and restarts suppressed.";
            Publish(domain);
        }
    }

    /// <summary>
    /// For the default option, the currently resolved default must be active. Otherwise an active
    /// device with exactly the selected ID must appear in the source's device list.
    /// </summary>
    private async Task<bool> DesiredEndpointIsAvailableAsync(Domain domain, CancellationToken cancellationToken)
    {
        if (domain.Selection!.IsSystemDefaultOption)
        {
            var defaultDevice = await _devices.ResolveDefaultDeviceAsync(domain.SourceKind, cancellationToken);
            return defaultDevice is { IsActive: true };
        }
        var devices = await _devices.ListDevicesAsync(domain.SourceKind, cancellationToken);
        return devices.Any(device => device.IsActive && string.Equals(device.Id, domain.Selection.Id, StringComparison.Ordinal));
    }

    private void Publish(Domain domain)
    {
        // Each publish builds a new snapshot record, so listeners keep the values of that moment
        // even as the domain changes later.
        RecoveryChanged?.Invoke(this, new(domain.Snapshot));
        _logger.LogInformation("Audio recovery {Source} generation {Generation} state {State} attempt {Attempt}: {Result}",
            domain.SourceKind, domain.Generation, domain.State, domain.AttemptCount, domain.LastResult);
    }

    private void StopSubscriptions()
    {
        _devices.DevicesChanged -= OnDevicesChanged;
        _capture.CaptureChanged -= OnCaptureChanged;
    }

    private sealed class Domain(AudioSourceKind sourceKind)
    {
        public AudioSourceKind SourceKind { get; } = sourceKind;
        public AudioEndpointDevice? Selection { get; set; }
        public SpeechToTextSessionOptions? Options { get; set; }
        /// <summary>
        /// Advanced by each Configure and each recovery cycle; an attempt proceeds only while it
        /// equals the value its cycle took.
        /// </summary>
        public long Generation { get; set; }
        public LiveAudioRecoveryState State { get; set; } = LiveAudioRecoveryState.Stopped;
        public string? PreviousResolvedEndpointId { get; set; }
        public string? ResolvedEndpointId { get; set; }
        public int AttemptCount { get; set; }
        public DateTimeOffset? FirstAttemptAt { get; set; }
        public DateTimeOffset? LastAttemptAt { get; set; }
        public TimeSpan? ReconnectDuration { get; set; }
        public string LastNotification { get; set; } = string.Empty;
        public string? NotificationEndpointId { get; set; }
        public string LastFailureReason { get; set; } = string.Empty;
        public string LastResult { get; set; } = string.Empty;
        public CancellationTokenSource? DebounceCancellation { get; set; }
        public CancellationTokenSource? RecoveryCancellation { get; set; }
        public Task? RecoveryTask { get; set; }
        /// <summary>
        /// Before any selection exists, it reports a non-default option and an empty requested ID.
        /// </summary>
        public LiveAudioRecoverySnapshot Snapshot => new(SourceKind, State, Selection?.IsSystemDefaultOption ?? false, Selection?.Id ?? string.Empty,
            PreviousResolvedEndpointId, ResolvedEndpointId, Generation, AttemptCount, FirstAttemptAt, LastAttemptAt, ReconnectDuration, LastNotification, NotificationEndpointId, LastFailureReason, LastResult);
    }
}
