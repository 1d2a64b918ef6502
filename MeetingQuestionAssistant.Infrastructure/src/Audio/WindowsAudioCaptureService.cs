/*
 * Keeps at most one capture session per source kind and reports each state change through the
 * CaptureChanged event. Start and stop requests are serialized by a semaphore. The session map,
 * the stored last snapshots and every session's counters share one lock, which NAudio's callback
 * threads also take. A session opens the endpoint, measures each buffer's levels and publishes
 * throttled snapshots; a stop that was not requested marks it faulted and removes it. Snapshots of
 * a live session are built fresh from its counters, while ended sessions leave theirs in the
 * last-snapshot map.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Wave;

namespace MeetingQuestionAssistant.Infrastructure.Audio;

/// <summary>
/// WASAPI shared-mode capture, Windows only: meeting audio is the loopback of the selected output
/// device, the microphone is the selected capture device. The system-default entry resolves the
/// current Windows default each time capture starts.
/// </summary>
public sealed class WindowsAudioCaptureService : IAudioCaptureService
{
    // Levels move the UI meter; more than ten updates a second per source only load the dispatcher.
    private static readonly TimeSpan PublishInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Held for a whole start or stop across awaits, which a lock statement cannot do, so a
    /// restart's stop and new start never interleave with another request.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Guards both maps and each session's mutable fields; it is held only briefly and never across
    /// an await or a Publish call.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds only starting or capturing sessions: a session enters before Start runs and leaves on
    /// stop, failed start or device failure.
    /// </summary>
    private readonly Dictionary<AudioSourceKind, CaptureSession> _sessions = [];
    /// <summary>
    /// Keeps the snapshot of a session that has ended, so GetSnapshot still shows its stop reason,
    /// error and final counters. Before any capture, GetSnapshot returns a plain Stopped snapshot
    /// instead.
    /// </summary>
    private readonly Dictionary<AudioSourceKind, AudioCaptureSnapshot> _lastSnapshots = [];

    public event EventHandler<AudioCaptureChangedEventArgs>? CaptureChanged;

    public AudioCaptureSnapshot GetSnapshot(AudioSourceKind sourceKind)
    {
        lock (_gate)
        {
            // A session in the map is reported as Capturing even while its Start is still running
            // on the thread pool.
            return _sessions.TryGetValue(sourceKind, out var session)
                ? session.ToSnapshot(AudioCaptureState.Capturing, $"Capturing from {session.SelectedDevice?.DisplayName}")
                : _lastSnapshots.GetValueOrDefault(sourceKind) ?? new AudioCaptureSnapshot(sourceKind, AudioCaptureState.Stopped, "Stopped");
        }
    }

    /// <summary>A failed start leaves a Stopped snapshot carrying the error, then rethrows.</summary>
    public async Task StartAsync(AudioSourceKind sourceKind, AudioEndpointDevice device, CancellationToken cancellationToken = default)
    {
        // Kept until the semaphore is released, so the exception is thrown only after the Stopped
        // snapshot is published.
        Exception? failure = null;
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            // Any existing session of this kind is stopped first and publishes its own Stopped
            // snapshot with the reason Restarted.
            await StopCoreAsync(sourceKind, "Restarted");
            var session = new CaptureSession(this, sourceKind, device);
            lock (_gate)
            {
                // Added before Start runs, so a concurrent GetSnapshot or an early
                // RecordingStopped can find it.
                _sessions[sourceKind] = session;
            }

            try
            {
                // Started off the caller's thread so NAudio captures no UI synchronization context.
                await Task.Run(session.Start, CancellationToken.None);
            }
            catch (Exception exception)
            {
                failure = exception;
                lock (_gate)
                {
                    _sessions.Remove(sourceKind);
                    // Setting StopRequested makes late callbacks from a partly started capture
                    // return without effect.
                    session.StopRequested = true;
                    session.LastError = exception.Message;
                    session.StopReason = "Start failed";
                    _lastSnapshots[sourceKind] = session.ToSnapshot(AudioCaptureState.Stopped, $"Start failed: {exception.Message}");
                }

                // Releases whatever Start had opened; Dispose null-checks both the capture and the
                // device.
                await Task.Run(session.Dispose, CancellationToken.None);
            }
        }
        finally
        {
            _operationGate.Release();
        }

        // Published outside the semaphore: after success this is a Capturing snapshot, after
        // failure the stored "Start failed" snapshot, because the session has already left the
        // map.
        Publish(GetSnapshot(sourceKind));
        // Callers report a failed start from the exception, after reading the Stopped snapshot.
        if (failure is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>
    /// Waits for any start in progress before stopping; if no session of this kind exists, nothing
    /// is published.
    /// </summary>
    public async Task StopAsync(AudioSourceKind sourceKind, CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            await StopCoreAsync(sourceKind, "Stopped by request");
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task StopAllAsync()
    {
        // Each kind takes the semaphore separately, so a start of another kind can run between two
        // of these stops.
        foreach (var sourceKind in Enum.GetValues<AudioSourceKind>())
        {
            await StopAsync(sourceKind);
        }
    }

    private async Task StopCoreAsync(AudioSourceKind sourceKind, string reason)
    {
        CaptureSession? session;
        lock (_gate)
        {
            // Removing the session under the lock means only one caller can own its stop; a
            // session already removed after a device failure is left as it is.
            if (!_sessions.Remove(sourceKind, out session))
            {
                return;
            }

            // Set first, so the RecordingStopped raised by this stop is not taken for a device failure.
            session.StopRequested = true;
        }

        // Dispose joins NAudio's capture thread, so it runs off the caller's thread.
        await Task.Run(session.Dispose, CancellationToken.None);
        AudioCaptureSnapshot snapshot;
        lock (_gate)
        {
            session.StopReason = reason;
            // Replaces any earlier stored snapshot for this kind, so GetSnapshot then reports
            // Stopped with the given reason and the session's final counters.
            snapshot = _lastSnapshots[sourceKind] = session.ToSnapshot(AudioCaptureState.Stopped, "Stopped");
        }

        Publish(snapshot);
    }

    private void Publish(AudioCaptureSnapshot snapshot) => CaptureChanged?.Invoke(this, new AudioCaptureChangedEventArgs(snapshot));

    /// <summary>One running capture. Counters change under the owner's lock; the device and format are set once before recording starts.</summary>
    private sealed class CaptureSession(WindowsAudioCaptureService owner, AudioSourceKind sourceKind, AudioEndpointDevice requestedDevice) : IDisposable
    {
        private MMDevice? _device;
        private string? _deviceFriendlyName;
        private DataFlow _dataFlow;
        private DeviceState _deviceState;
        private WasapiCapture? _capture;
        private WaveFormat? _format;
        private bool _isFloat;
        private AudioFormat? _nativeFormat;
        private DateTimeOffset? _startedAt;
        /// <summary>
        /// Starts at the minimum DateTimeOffset, so the first buffer always passes the publish
        /// interval check.
        /// </summary>
        private DateTimeOffset _lastPublishedAt;
        /// <summary>
        /// Running totals since Start; they are only read into snapshots under the owner's lock.
        /// </summary>
        private long _callbacks;
        private long _bytes;
        private long _frames;
        private int _lastByteCount;
        private DateTimeOffset? _lastDataAt;
        /// <summary>
        /// These hold the levels of the most recent buffer only, not a running maximum.
        /// </summary>
        private AudioSampleLevel _nativeLevel = new(0, 0);
        private AudioSampleLevel _monoLevel = new(0, 0);

        public bool StopRequested { get; set; }
        public string LastError { get; set; } = string.Empty;
        public string? StopReason { get; set; }
        public AudioEndpointDevice? SelectedDevice { get; private set; }

        public void Start()
        {
            // The remote meeting kind records what an output device plays (loopback); every other
            // kind records from the device directly.
            var isMeetingAudio = sourceKind == AudioSourceKind.RemoteMeetingAudio;
            var dataFlow = WindowsAudioDeviceService.ToDataFlow(sourceKind);
            using (var enumerator = new MMDeviceEnumerator())
            {
                // Checked first so a missing default produces a readable message instead of
                // whatever error GetDefaultAudioEndpoint would raise.
                if (requestedDevice.IsSystemDefaultOption && !enumerator.HasDefaultAudioEndpoint(dataFlow, Role.Multimedia))
                {
                    throw new InvalidOperationException($"Windows reports no default {(isMeetingAudio ? "output device" : "microphone")}.");
                }

                // The enumerator is disposed after the lookup, but the device object stays in
                // _device and is disposed together with the session.
                _device = requestedDevice.IsSystemDefaultOption
                    ? enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia)
                    : enumerator.GetDevice(requestedDevice.Id);
            }

            // Read once here: a removed endpoint may refuse property reads later.
            _deviceFriendlyName = _device.DeviceFriendlyName;
            _dataFlow = _device.DataFlow;
            _deviceState = _device.State;
            // Disabled, unplugged or absent endpoints are rejected before any capture object
            // exists, and StartAsync turns this throw into a "Start failed" snapshot.
            if (_deviceState != DeviceState.Active)
            {
                throw new InvalidOperationException($"{_device.FriendlyName} is not active ({_deviceState}).");
            }

            SelectedDevice = WindowsAudioDeviceService.ToEndpointDevice(_device, sourceKind, requestedDevice.IsSystemDefaultOption);
            _capture = isMeetingAudio ? new WasapiLoopbackCapture(_device) : new WasapiCapture(_device);
            // Samples are measured in the format NAudio reports for this capture, without any
            // conversion.
            _format = _capture.WaveFormat;
            // Float is detected either from a plain IEEE float tag or from an extensible format
            // whose subformat is float.
            _isFloat = _format.Encoding == WaveFormatEncoding.IeeeFloat
                || (_format is WaveFormatExtensible extensible && extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            _nativeFormat = new AudioFormat(_format.SampleRate, _format.BitsPerSample, _format.Channels, _isFloat ? "IEEE float" : "PCM");
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            // Callbacks can arrive on NAudio's thread from this point, so _startedAt is set
            // afterward under the same lock those callbacks take.
            _capture.StartRecording();
            lock (owner._gate)
            {
                _startedAt = DateTimeOffset.UtcNow;
            }
        }

        public void Dispose()
        {
            _capture?.Dispose();
            _device?.Dispose();
        }

        public AudioCaptureSnapshot ToSnapshot(AudioCaptureState state, string statusText) =>
            new(sourceKind, state, statusText)
            {
                Level = new AudioLevel((int)Math.Round(Math.Min(1, _nativeLevel.Peak) * 100)),
                RequestedDevice = requestedDevice,
                SelectedDevice = SelectedDevice,
                NativeFormat = _nativeFormat,
                Metrics = new AudioCaptureMetrics
                {
                    FramesCaptured = _frames,
                    BytesCaptured = _bytes,
                    LastFrameTimestamp = _lastDataAt,
                    LastError = LastError,
                    CanonicalSampleLevel = _monoLevel,
                    BackendDiagnostics = new AudioCaptureBackendDiagnostics
                    {
                        RequestedEndpointId = requestedDevice.Id,
                        ResolvedEndpointId = SelectedDevice?.Id,
                        FriendlyName = SelectedDevice?.FriendlyName,
                        DeviceFriendlyName = _deviceFriendlyName,
                        EndpointDataFlow = _device is null ? null : _dataFlow.ToString(),
                        EndpointState = _device is null ? null : _deviceState.ToString(),
                        CaptureImplementation = _capture is null ? null : _capture is WasapiLoopbackCapture ? "NAudio WASAPI loopback (shared)" : "NAudio WASAPI capture (shared)",
                        StartedAt = _startedAt,
                        DataAvailableCallbackCount = _callbacks,
                        LastDataAvailableAt = _lastDataAt,
                        LastDataAvailableByteCount = _lastByteCount,
                        TotalDataAvailableBytes = _bytes,
                        NativeSampleLevel = _nativeLevel,
                        StopReason = StopReason
                    }
                }
            };

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Measuring happens before the lock is taken, so the lock covers only the counter
            // updates.
            var (nativeLevel, monoLevel, frames) = Measure(e.Buffer, e.BytesRecorded);
            AudioCaptureSnapshot? snapshot = null;
            lock (owner._gate)
            {
                // Once a stop is requested, buffers still in flight are dropped, so the stored
                // counters stop changing as soon as the stop begins.
                if (StopRequested)
                {
                    return;
                }

                var now = DateTimeOffset.UtcNow;
                _callbacks++;
                _bytes += e.BytesRecorded;
                _frames += frames;
                _lastByteCount = e.BytesRecorded;
                _lastDataAt = now;
                _nativeLevel = nativeLevel;
                _monoLevel = monoLevel;
                // With a 100 ms interval and buffers arriving every 10 ms, roughly one buffer in
                // ten publishes a snapshot.
                if (now - _lastPublishedAt >= PublishInterval)
                {
                    _lastPublishedAt = now;
                    snapshot = ToSnapshot(AudioCaptureState.Capturing, $"Capturing from {SelectedDevice?.DisplayName}");
                }
            }

            if (snapshot is not null)
            {
                // Raised outside the lock, so CaptureChanged handlers run on NAudio's capture
                // thread, not on the UI thread.
                owner.Publish(snapshot);
            }
        }

        /// <summary>Any stop that was not asked for is a device failure, with or without an exception.</summary>
        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            AudioCaptureSnapshot snapshot;
            lock (owner._gate)
            {
                if (StopRequested)
                {
                    return;
                }

                // Setting the flag here also makes later data callbacks and any repeated stop
                // event do nothing.
                StopRequested = true;
                LastError = e.Exception?.Message ?? "The capture device stopped delivering audio.";
                StopReason = "Device failure";
                // Removed only while the map still holds this session, so a late failure cannot
                // evict a newer session started for the same kind.
                if (owner._sessions.TryGetValue(sourceKind, out var current) && current == this)
                {
                    owner._sessions.Remove(sourceKind);
                }

                // Stored so GetSnapshot keeps reporting the error after the session has left the
                // map.
                snapshot = owner._lastSnapshots[sourceKind] = ToSnapshot(AudioCaptureState.Faulted, $"Faulted: {LastError}");
            }

            // Raised on NAudio's capture thread, which Dispose joins, so disposal runs elsewhere.
            _ = Task.Run(Dispose);
            owner.Publish(snapshot);
        }

        /// <summary>Peak and RMS over every channel, and over the mono mix the canonical format carries.</summary>
        private (AudioSampleLevel Native, AudioSampleLevel Mono, long Frames) Measure(byte[] buffer, int count)
        {
            // Safe to dereference because data callbacks begin only after Start has set the
            // format.
            var format = _format!;
            var bytesPerSample = format.BitsPerSample / 8;
            // BlockAlign is the byte size of one frame across all channels. For 48 kHz stereo
            // 32-bit float, a 3840-byte buffer is 480 frames (10 ms); any trailing partial frame
            // is ignored.
            var frames = count / format.BlockAlign;
            double peak = 0, sumSquares = 0, monoPeak = 0, monoSumSquares = 0;
            for (var frame = 0; frame < frames; frame++)
            {
                double mono = 0;
                for (var channel = 0; channel < format.Channels; channel++)
                {
                    var sample = ReadSample(buffer, frame * format.BlockAlign + channel * bytesPerSample, bytesPerSample);
                    peak = Math.Max(peak, Math.Abs(sample));
                    sumSquares += sample * sample;
                    // Adding each channel's share makes the mono value the channel average: left
                    // 0.5 and right -0.5 give 0.
                    mono += sample / format.Channels;
                }

                monoPeak = Math.Max(monoPeak, Math.Abs(mono));
                monoSumSquares += mono * mono;
            }

            // An empty buffer gives zero levels rather than dividing by zero. Native RMS averages
            // over frames × channels samples, while mono RMS averages over frames only.
            return frames == 0
                ? (new AudioSampleLevel(0, 0), new AudioSampleLevel(0, 0), 0)
                : (new AudioSampleLevel(peak, Math.Sqrt(sumSquares / (frames * format.Channels))),
                    new AudioSampleLevel(monoPeak, Math.Sqrt(monoSumSquares / frames)),
                    frames);
        }

        /// <summary>
        /// Integer PCM is scaled into [-1, 1): 16-bit divides by 2^15, so 16384 reads as 0.5.
        /// 24-bit samples are assembled from three little-endian bytes, sign-extended from the top
        /// byte. Unsupported widths read as 0 and so produce silent levels.
        /// </summary>
        private double ReadSample(byte[] buffer, int offset, int bytesPerSample) =>
            (_isFloat, bytesPerSample) switch
            {
                (true, 4) => BitConverter.ToSingle(buffer, offset),
                (true, 8) => BitConverter.ToDouble(buffer, offset),
                (false, 2) => BitConverter.ToInt16(buffer, offset) / 32768.0,
                (false, 3) => (buffer[offset] | buffer[offset + 1] << 8 | (sbyte)buffer[offset + 2] << 16) / 8388608.0,
                (false, 4) => BitConverter.ToInt32(buffer, offset) / 2147483648.0,
                _ => 0
            };
    }
}
