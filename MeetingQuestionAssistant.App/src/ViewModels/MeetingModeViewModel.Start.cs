/*
 * Starts a meeting session. RestartLiveIntelligenceAsync stops the current session, checks
 * readiness, configures the OpenAI providers and builds a new MeetingSessionEngine from the
 * selected profile. It then opens meeting history and attaches one transcript source chosen by the
 * simulation mode: a manual provider, a scenario runner, or live audio with transcription. The
 * session id, cancellation source and archive projection are replaced on each start and shared
 * with the rest of the partial class. ConfigureDynamicSession builds the start-record metadata,
 * and RefreshDiagnosticsAsync builds the health snapshot; it changes IsEngineHealthy only when a
 * snapshot is requested.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Engine;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Simulation;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.ViewModels;

/// <summary>
/// The start of a session: the engine, its history and its transcript source, plus the start
/// record and health snapshot StartMeetingModeOwnedAsync persists and reports.
/// </summary>
public sealed partial class MeetingModeViewModel
{
    // Microphone speech is context only; questions are always detected on the meeting audio.
    private readonly AudioSourceKind _activeAudioSource = AudioSourceKind.RemoteMeetingAudio;
    // Meeting audio and microphone are captured apart, so no meeting audio is dropped as mic echo.
    private const double LiveAudioEchoWindowSeconds = 0;
    private string _sessionId = string.Empty;
    private LiveSessionView _sessionView = null!;
    private LiveSessionWindowConfig _sessionWindowConfig = null!;
    private SelectedAudioFormat _selectedAudioFormat = null!;
    private TranscriptArchiveProjection _transcriptArchiveProjection = null!;
    /// <summary>
    /// Replaced on every start by a source linked to the caller's token; the previous one is
    /// disposed first.
    /// </summary>
    private CancellationTokenSource _cancellation = new();

    public string SessionStartupStage { get; private set; } = "not_started";
    public bool IsLiveCaptureActive { get; private set; }
    public bool IsEngineHealthy { get; private set; }
    public string LiveSessionError { get; private set; } = string.Empty;
    public int StartupBlockingFaultCode { get; private set; }
    public bool IsStartupBlocked { get; private set; }
    public string StartupStatusMessage { get; private set; } = string.Empty;

    private string SelectedLiveSessionType => IsLiveMode ? "live" : "simulation";
    /// <summary>
    /// In live mode this is the provider name the transcription service reports for meeting audio;
    /// in simulation it is "none".
    /// </summary>
    private string SelectedTranscriptionBackend => IsLiveMode
        ? _audioTranscriptionService.GetSnapshot(AudioSourceKind.RemoteMeetingAudio).ProviderName
        : "none";
    private bool LiveAudioLoopbackEnabled => IsLiveMode;
    private bool UsesDeterministicStubProvider => !IsLiveMode;

    private async Task RestartLiveIntelligenceAsync(long generation, CancellationToken cancellationToken)
    {
        // The previous session is stopped before anything new is built.
        await StopCurrentSessionNoLockAsync();
        // A non-empty string is the failure reason; it is shown through FailReadiness and then
        // thrown so the caller sees the start fail.
        var readinessFailure = GetReadinessFailure();
        if (readinessFailure.Length > 0)
        {
            FailReadiness(readinessFailure);
            throw new InvalidOperationException(readinessFailure);
        }

        ReadinessMessage = string.Empty;
        // Providers are configured before the engine is built, because the engine is handed these
        // provider instances.
        ConfigureOpenAiProviders();
        var profile = SelectedProfile!;
        var engine = new MeetingSessionEngine(profile, _dataStore, _answerProvider, _questionAnalysisProvider,
            _preparedAnswerSemanticMatcher, MeaningBasedPreparedAnswerMatchingEnabled, _clock);
        _engine = engine;
        // Subscribing before the manual call below means every later engine state change reaches
        // the overlay as well.
        engine.StateChanged += OnEngineStateChanged;
        // The empty first snapshot clears the previous meeting's question and answer from the overlay.
        OnEngineStateChanged(engine, EventArgs.Empty);
        // Set optimistically here; a later RefreshDiagnosticsAsync call with isSnapshot can lower
        // it.
        IsEngineHealthy = true;
        SessionStartupStage = "engine_started";
        await BeginMeetingHistoryAsync(profile);
        // With history kept, the start records share the history session's id.
        _sessionId = _activeHistorySessionId ?? $"session_{Guid.NewGuid():N}";
        // Disposing before replacing avoids leaking the old source; linking it means cancelling
        // the caller's token also cancels this session's token.
        _cancellation.Dispose();
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each projection call queues the engine's whole History to the meeting history through
        // QueueMeetingHistorySnapshot.
        _transcriptArchiveProjection = new(engine, QueueMeetingHistorySnapshot);
        try
        {
            // Any mode other than "Manual" or "Scenario" starts live audio capture and
            // transcription.
            switch (SelectedSimulationMode)
            {
                case "Manual":
                    // Manual mode only wires the engine's enqueue callback; no audio is started.
                    _manualProvider = new ManualSimulationTranscriptProvider(engine.EnqueueTranscriptEventAsync);
                    break;
                case "Scenario":
                    _scenarioRunner = _scenarioRunnerFactory(engine.EnqueueTranscriptEventAsync);
                    await _scenarioRunner.StartAsync();
                    break;
                default:
                    await StartLiveAudioAndTranscriptionNoLockAsync(cancellationToken);
                    // Set only once live audio and transcription have started without throwing.
                    IsLiveCaptureActive = true;
                    break;
            }
        }
        catch
        {
            // Nothing of a failed start keeps running, so the next Start is not refused as a duplicate.
            await StopLiveProvidersNoThrowAsync();
            // The history opened by BeginMeetingHistoryAsync is closed as interrupted, with "Start
            // failed" as the reason.
            await FinalizeMeetingHistoryAsync("Start failed", interrupted: true);
            await StopCurrentSessionNoLockAsync();
            // A bare throw rethrows the original exception after cleanup, keeping its stack trace.
            throw;
        }

        // Logged only when a start succeeds, because every failure above throws first.
        _logger.LogInformation("Generation {SessionGeneration} feeds the engine in {Mode} mode.", generation, SelectedSimulationMode);
    }

    private async Task CleanupLiveMediaAfterEndAsync(long generation, string reason)
    {
        _logger.LogInformation("Stopping live media of generation {SessionGeneration} ({Reason}).", generation, reason);
        await StopLiveProvidersNoThrowAsync();
        // Cleared after the providers are stopped, so IsLiveCaptureActive stays true until
        // teardown has run.
        IsLiveCaptureActive = false;
    }

    private void ConfigureDynamicSession(string sessionType)
    {
        var answerLength = SelectedProfileAnswerLengthPreference;
        _sessionView = new(new(DateTimeOffset.UtcNow));
        // The format is the canonical format of the meeting-audio capture snapshot; continuous
        // voice activity detection is flagged only when sessionType is "live".
        _selectedAudioFormat = new(_audioCaptureService.GetSnapshot(_activeAudioSource).CanonicalFormat, new(sessionType == "live"));
        // Each value describes the session settings. For example, with no question analysis
        // provider "meeting_intelligence" reads "local rule"; otherwise it holds the analysis
        // model name.
        _sessionWindowConfig = new(new Dictionary<string, string>
        {
            ["mode"] = SelectedSimulationMode,
            ["answer_depth"] = answerLength,
            ["persistence"] = SaveMeetingHistory ? "meeting history" : "off",
            ["meeting_intelligence"] = _questionAnalysisProvider is null ? "local rule" : QuestionAnalysisModel,
            ["intent_evidence"] = MeaningBasedPreparedAnswerMatchingEnabled ? "exact, alternate and meaning-based" : "exact and alternate",
            ["format_decisions"] = AnswerLengthDetails(answerLength).Target,
            ["speed_mode"] = _eligiblePreparedAnswerCount > 0 ? "prepared answers first" : "AI answers",
            ["semantic_suppression"] = "a newer question abandons an unanswered one"
        });
    }

    private void ActivateFailureFallback(string failureKind, string detail) =>
        ApplicationDiagnostics.Insert(0, new ApplicationDiagnosticEvent(DateTimeOffset.UtcNow, "Live session", "Warning",
            failureKind, "The session continues without its start record.", detail));

    /// <summary>
    /// The initial snapshot sets the engine's health; the post-hoc audit is listed in Diagnostics.
    /// </summary>
    private Task<LiveSessionHealth> RefreshDiagnosticsAsync(bool isSnapshot = false, bool isPosthocAudit = false)
    {
        var remoteConnected = _audioTranscriptionService.GetSnapshot(AudioSourceKind.RemoteMeetingAudio).State == SpeechToTextConnectionState.Connected;
        // AI counts as ready when the answer provider is not configurable, or when its
        // configuration has a non-blank API key.
        var aiReady = _answerProvider is not IConfigurableAnswerGenerationProvider provider || provider.CurrentConfiguration.HasApiKey;
        var events = new List<LiveSessionHealthEvent>();
        if (_engine is null) events.Add(new("The answer engine is not running."));
        if (IsLiveMode && !remoteConnected) events.Add(new("Meeting audio speech recognition is not connected."));
        if (!aiReady) events.Add(new("No OpenAI API key: only prepared answers can be given."));
        // In simulation mode HasCriticalFailure is always false, so only a missing engine makes a
        // snapshot unhealthy. For example, no engine and no key give "Live session health: The
        // answer engine is not running. No OpenAI API key: only prepared answers can be given."
        var health = new LiveSessionHealth(
            IsStarted: _engine is not null,
            HasCriticalFailure: IsLiveMode && !remoteConnected,
            IsDegraded: !aiReady,
            // Questions are detected by the local rule, with no model call.
            IsVeloxFastPath: _questionAnalysisProvider is null,
            UsesContextfulFastAnswerPath: _eligiblePreparedAnswerCount > 0,
            UsesIncrementalRecognizedHypotheses: IsLiveMode,
            events,
            events.Count == 0 ? "Live session health: all checks passed." : "Live session health: " + string.Join(" ", events.Select(e => e.UserMessage)));
        if (isSnapshot)
            IsEngineHealthy = health.IsStarted && !health.HasCriticalFailure;
        // The audit is logged as Information when no check failed, and as Warning otherwise.
        if (isPosthocAudit)
            ApplicationDiagnostics.Insert(0, new ApplicationDiagnosticEvent(DateTimeOffset.UtcNow, "Live session",
                events.Count == 0 ? "Information" : "Warning", "Startup audit", $"Session {_sessionId} started.", health.Diagnostics));
        // Everything is computed synchronously, so an already completed task is returned.
        return Task.FromResult(health);
    }

    private static string XmlEscape(string value) => System.Security.SecurityElement.Escape(value);

    /// <summary>
    /// Counts as verified only when privacy is on and protection has been applied at least once.
    /// </summary>
    private bool AreCaptureProtectionBehaviorsVerified() => LiveSessionPrivacyEnabled && _privacyApplicationCount > 0;

    private sealed record LiveSessionModel(DateTimeOffset StartedUtc);
    private sealed record LiveSessionView(LiveSessionModel Model);
    private sealed record LiveSessionWindowConfig(IReadOnlyDictionary<string, string> Metadata);
    private sealed record AudioFormatValidation(bool UsesContinuousVoiceActivityDetection);
    private sealed record SelectedAudioFormat(AudioFormat Format, AudioFormatValidation Validation);
    private sealed record LiveSessionHealthEvent(string UserMessage);
    private sealed record LiveSessionHealth(bool IsStarted, bool HasCriticalFailure, bool IsDegraded, bool IsVeloxFastPath,
        bool UsesContextfulFastAnswerPath, bool UsesIncrementalRecognizedHypotheses, IReadOnlyList<LiveSessionHealthEvent> Events, string Diagnostics);

    /// <summary>Writes the questions the engine holds so far into the meeting history.</summary>
    private sealed class TranscriptArchiveProjection(MeetingSessionEngine engine, Action<IReadOnlyList<DetectedQuestion>> queue)
    {
        /// <summary>
        /// Cancellation is checked before queuing; every call queues the full History, not only
        /// questions added since the last call.
        /// </summary>
        public Task ProjectAvailableAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            queue(engine.History);
            return Task.CompletedTask;
        }
    }
}
