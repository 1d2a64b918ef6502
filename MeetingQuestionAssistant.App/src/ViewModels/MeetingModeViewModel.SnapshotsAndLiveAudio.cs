/*
 * Turns snapshots from the meeting, audio capture, audio recovery and transcription services into
 * the bound status, text and diagnostics properties. It also saves and removes the OpenAI
 * credential, stores runtime settings, pushes model and key settings into the configurable AI
 * providers, and edits the prepared-answer list. Saving a credential runs in this order: store the
 * key, save the configuration, reconfigure the providers, then raise change notifications. Live
 * start opens remote capture, then microphone capture, then transcription for each source, and
 * only then starts recovery; the first failure throws. Teardown stops recovery, transcription and
 * capture in that order, with each step guarded on its own.
 */
using System.Collections.ObjectModel;
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    /// <summary>
    /// Runs ConfigureOpenAiProviders only after _loadedOpenAiApiKey and the entry field are
    /// updated, so the providers are configured from the new key state. The display and readiness
    /// properties are raised by hand because they are computed and not notified by the fields
    /// themselves.
    /// </summary>
    private void SaveOpenAiCredential()
    {
        // A whitespace-only entry stores nothing and leaves the current credential in place.
        if (string.IsNullOrWhiteSpace(OpenAiApiKey))
        {
            OpenAiStatus = "Enter a new OpenAI API key to save it.";
            return;
        }

        // The store receives the key exactly as typed, while the in-memory copy is trimmed.
        _runtimeConfigurationStore.SaveCredential("openai", OpenAiApiKey);
        _loadedOpenAiApiKey = OpenAiApiKey.Trim();
        OpenAiApiKey = string.Empty;
        SaveRuntimeConfiguration();
        ConfigureOpenAiProviders();
        OnPropertyChanged(nameof(OpenAiCredentialState));
        OnPropertyChanged(nameof(OpenAiAssistantStatus));
        OnPropertyChanged(nameof(OpenAiKeyDisplay));
        NotifyReadinessChanged();
    }

    /// <summary>
    /// Unlike saving, removal does not call SaveRuntimeConfiguration; it clears the stored
    /// credential, the in-memory key and the entry field, then reconfigures the providers.
    /// </summary>
    private void RemoveOpenAiCredential()
    {
        _runtimeConfigurationStore.RemoveCredential("openai");
        _loadedOpenAiApiKey = string.Empty;
        OpenAiApiKey = string.Empty;
        ConfigureOpenAiProviders();
        OnPropertyChanged(nameof(OpenAiCredentialState));
        OnPropertyChanged(nameof(OpenAiAssistantStatus));
        OnPropertyChanged(nameof(OpenAiKeyDisplay));
        NotifyReadinessChanged();
    }

    /// <summary>
    /// No write happens while _isLoadingRuntimeConfiguration is set, so values assigned during a
    /// restore are not written back while the restore is still in progress.
    /// </summary>
    private void SaveRuntimeConfiguration()
    {
        if (_isLoadingRuntimeConfiguration)
        {
            return;
        }

        // A null device selection is saved with the default flag set to true, so a missing choice
        // is stored as "use the system default".
        _runtimeConfigurationStore.Save(new RuntimeConfiguration(
            SpeechRegion,
            SpeechEndpoint,
            SpeechLanguage,
            OpenAiModel,
            SelectedMeetingAudioDevice?.Id,
            SelectedMeetingAudioDevice?.IsSystemDefaultOption ?? true,
            SelectedMicrophoneDevice?.Id,
            SelectedMicrophoneDevice?.IsSystemDefaultOption ?? true,
            GetSessionWindowPreferences(),
            QuestionAnalysisModel,
            LiveSessionPrivacyEnabled,
            ShowDeveloperDiagnostics,
            SaveMeetingHistory,
            SelectedProfile?.Id,
            MeaningBasedPreparedAnswerMatchingEnabled));
    }

    /// <summary>
    /// Returns a new instance with fixed values on each call.
    /// </summary>
    private static SessionWindowPreferences DefaultSessionWindowPreferences()
        => new(720, 540, null, null, 0.9, 28, true);

    /// <summary>
    /// When useSystemDefault is true, endpointId is ignored and the first entry marked as the
    /// default option wins. Otherwise the Id must match exactly. Both branches return null when
    /// nothing matches, so callers must handle an empty selection.
    /// </summary>
    private static AudioEndpointDevice? RestoreSelectedDevice(IReadOnlyCollection<AudioEndpointDevice> devices, string? endpointId, bool useSystemDefault)
        => useSystemDefault
            ? devices.FirstOrDefault(device => device.IsSystemDefaultOption)
            : devices.FirstOrDefault(device => device.Id == endpointId);

    /// <summary>
    /// Leaves live session mode and shows the same message as both the readiness text and the main
    /// status.
    /// </summary>
    private void FailReadiness(string message)
    {
        IsLiveSessionMode = false;
        ReadinessMessage = message;
        Status = message;
    }

    private void ApplySnapshot(MeetingSnapshot snapshot)
    {
        // This must be read before _latestMeetingSnapshot is replaced. The user counts as
        // following the live question when nothing is pinned or when the pinned id equals the
        // previous active id. For example, if the previous active id is "q1" and "q1" is
        // displayed, a new snapshot whose active id is "q2" moves the view to q2.
        var previousActiveQuestionId = _latestMeetingSnapshot?.ActiveQuestionId ?? string.Empty;
        var wasViewingActiveQuestion = string.IsNullOrWhiteSpace(_displayedSessionQuestionId)
                                       || _displayedSessionQuestionId == previousActiveQuestionId;
        // Everything below overwrites the displayed fields from the snapshot; none of them are
        // merged.
        _latestMeetingSnapshot = snapshot;
        Status = snapshot.Status;
        ProfileStatus = $"Profile: {snapshot.ProfileName}";
        RemoteStatus = $"Remote audio: {snapshot.RemoteAudioStatus}";
        MicrophoneStatus = $"Microphone context: {snapshot.MicrophoneStatus}";
        NextStatus = snapshot.NextStatus;
        QuestionText = string.IsNullOrWhiteSpace(snapshot.Question)
            ? "Listening for remote participant questions..."
            : snapshot.Question;
        Metadata = snapshot.Metadata;
        AnswerText = snapshot.Answer;
        EstimatedSpeakingTime = $"Estimated speaking time: {snapshot.EstimatedSpeakingSeconds} seconds";
        // History is rebuilt from scratch on each snapshot, not diffed.
        History.Clear();
        foreach (var item in snapshot.History)
        {
            History.Add(item);
        }

        DiagnosticsText = string.Join(Environment.NewLine, snapshot.Diagnostics);
        RenderManualRecentEvents();

        if (wasViewingActiveQuestion)
        {
            ApplyLiveSessionContent();
        }
        else
        {
            // If the pinned question is no longer in the snapshot, the displayed content stays as
            // it was.
            var viewedQuestion = snapshot.Questions.FirstOrDefault(question => question.Id == _displayedSessionQuestionId);
            if (viewedQuestion is not null)
            {
                ApplySessionQuestion(viewedQuestion);
            }

            // Raises the flag only when the active question has changed to one that is neither
            // displayed nor the previous one. For example, with q0 displayed, previous q1 and new
            // q2, the flag is set; repeated snapshots that still carry q2 do not set it again.
            // This method never clears the flag.
            if (!string.IsNullOrWhiteSpace(snapshot.ActiveQuestionId)
                && snapshot.ActiveQuestionId != _displayedSessionQuestionId
                && snapshot.ActiveQuestionId != previousActiveQuestionId)
            {
                LiveUpdateAvailable = true;
            }
        }
    }

    private void ApplyAudioSnapshot(AudioCaptureSnapshot snapshot)
    {
        // Gives text such as "Capturing | Level 42%", with the provider error appended after
        // another separator when one is present.
        var statusText = $"{snapshot.StatusText} | Level {snapshot.Level.Percent}%";
        if (!string.IsNullOrWhiteSpace(snapshot.Metrics.LastError))
        {
            statusText += $" | {snapshot.Metrics.LastError}";
        }

        // Diagnostics are formatted against the device list that matches the source, so device ids
        // can be looked up in the right collection.
        var diagnostics = snapshot.SourceKind == AudioSourceKind.RemoteMeetingAudio
            ? FormatAudioDiagnostics(snapshot, MeetingAudioDevices)
            : FormatAudioDiagnostics(snapshot, MicrophoneDevices);

        // Any source other than remote meeting audio is treated as the microphone.
        if (snapshot.SourceKind == AudioSourceKind.RemoteMeetingAudio)
        {
            MeetingAudioCaptureStatus = statusText;
            MeetingAudioLevel = snapshot.Level.Percent;
            MeetingAudioDiagnostics = diagnostics;
        }
        else
        {
            MicrophoneCaptureStatus = statusText;
            MicrophoneAudioLevel = snapshot.Level.Percent;
            MicrophoneAudioDiagnostics = diagnostics;
        }
    }

    private void ApplyRecoverySnapshot(LiveAudioRecoverySnapshot snapshot)
    {
        // Every state other than Capturing counts as unavailable, including Reconnecting and
        // WaitingForSpecificDevice.
        var unavailable = snapshot.State != LiveAudioRecoveryState.Capturing;
        // The WaitingForSpecificDevice arms come before the discard arms. Any other state that is
        // not Capturing or Reconnecting gets the source-specific "unavailable" text.
        var status = snapshot.State switch
        {
            LiveAudioRecoveryState.Capturing => "Ready",
            LiveAudioRecoveryState.Reconnecting => "Reconnecting...",
            LiveAudioRecoveryState.WaitingForSpecificDevice when snapshot.SourceKind == AudioSourceKind.RemoteMeetingAudio
                => "Waiting for selected output device",
            LiveAudioRecoveryState.WaitingForSpecificDevice => "Waiting for selected microphone",
            _ when snapshot.SourceKind == AudioSourceKind.RemoteMeetingAudio => "Interviewer audio unavailable",
            _ => "Microphone context unavailable"
        };

        // When remote audio is unavailable it always takes over the main status.
        if (snapshot.SourceKind == AudioSourceKind.RemoteMeetingAudio)
        {
            RemoteStatus = $"Remote audio: {status}";
            if (unavailable)
            {
                Status = status;
            }
        }
        else
        {
            MicrophoneStatus = $"Microphone context: {status}";
            if (unavailable)
            {
                // Microphone trouble replaces the main status only when remote audio is not known
                // to be capturing. A healthy remote stream therefore keeps its status, and when no
                // remote snapshot has been recorded the microphone message is shown.
                var currentSnapshot = _audioRecoverySnapshots.GetValueOrDefault(AudioSourceKind.RemoteMeetingAudio);
                if (currentSnapshot is null || currentSnapshot.State != LiveAudioRecoveryState.Capturing)
                {
                    Status = status;
                }
            }
        }
    }

    private void ApplyTranscriptionSnapshot(AudioTranscriptionSnapshot snapshot)
    {
        // When no transcript event has arrived yet, "No transcript" fills the slot, giving text
        // such as "Connected | No transcript".
        var lastTranscriptEventType = string.IsNullOrWhiteSpace(snapshot.Metrics.LastTranscriptEventType)
            ? "No transcript"
            : snapshot.Metrics.LastTranscriptEventType;
        var statusText = $"{snapshot.StatusText} | {lastTranscriptEventType}";
        if (!string.IsNullOrWhiteSpace(snapshot.Metrics.LastError))
        {
            statusText += $" | {snapshot.Metrics.LastError}";
        }

        var diagnostics = FormatTranscriptionDiagnostics(snapshot);
        if (snapshot.SourceKind == AudioSourceKind.RemoteMeetingAudio)
        {
            MeetingTranscriptionStatus = statusText;
            MeetingTranscriptionDiagnostics = diagnostics;
            // The error escalation applies only in live session mode. It updates the status and
            // logs a warning but does not end the meeting.
            if (IsLiveSessionMode && snapshot.State == SpeechToTextConnectionState.Error)
            {
                RemoteStatus = "Remote audio: speech recognition unavailable";
                Status = "Speech recognition unavailable";
                _logger.LogWarning(
                    "Azure transcription unavailable for {AudioSource}; meeting remains active. Details: {ProviderError}",
                    snapshot.SourceKind,
                    snapshot.Metrics.LastError);
            }
        }
        else
        {
            MicrophoneTranscriptionStatus = statusText;
            MicrophoneTranscriptionDiagnostics = diagnostics;
            // A microphone transcription error overwrites the main status here without the
            // remote-capturing check used for recovery snapshots.
            if (IsLiveSessionMode && snapshot.State == SpeechToTextConnectionState.Error)
            {
                MicrophoneStatus = "Microphone context: unavailable";
                Status = "Microphone context unavailable";
                _logger.LogWarning(
                    "Azure transcription unavailable for {AudioSource}; remote question processing remains active. Details: {ProviderError}",
                    snapshot.SourceKind,
                    snapshot.Metrics.LastError);
            }
        }
    }

    private void RenderManualRecentEvents()
    {
        // Events are separated by a blank line. The text is empty when no manual provider exists.
        RecentManualEventsText = _manualProvider is null
            ? string.Empty
            : string.Join(Environment.NewLine + Environment.NewLine, _manualProvider.RecentEvents.Select(injectedEvent => injectedEvent.Label()));
    }

    /// <summary>
    /// Simply forwards to ConfigureOpenAiProviders.
    /// </summary>
    private void ConfigureAnswerProvider()
        => ConfigureOpenAiProviders();

    private void ConfigureOpenAiProviders()
    {
        // If the answer provider cannot be configured, the context extraction, question analysis
        // and matcher providers are skipped as well.
        if (_answerProvider is not IConfigurableAnswerGenerationProvider openAi)
        {
            OpenAiStatus = "AI assistant is available.";
            return;
        }

        // An empty or whitespace model falls back to "gpt-4.1-mini". The provider keeps its
        // current endpoint; only the name, model and key are replaced.
        openAi.Configure(new AnswerProviderConfiguration(
            "OpenAI Responses API",
            string.IsNullOrWhiteSpace(OpenAiModel) ? "gpt-4.1-mini" : OpenAiModel,
            EffectiveOpenAiKey,
            openAi.CurrentConfiguration.Endpoint));

        if (_contextExtractionProvider is IConfigurableContextCandidateExtractionProvider contextExtraction)
        {
            // Context extraction keeps its own endpoint, whereas question analysis and the
            // prepared-answer matcher below take the answer provider's endpoint.
            contextExtraction.Configure(new AnswerProviderConfiguration(
                "OpenAI Responses API",
                string.IsNullOrWhiteSpace(OpenAiModel) ? "gpt-4.1-mini" : OpenAiModel,
                EffectiveOpenAiKey,
                contextExtraction.CurrentConfiguration.Endpoint));
        }

        if (_questionAnalysisProvider is IConfigurableQuestionAnalysisProvider questionAnalysis)
        {
            // Question analysis and semantic matching use QuestionAnalysisModel rather than
            // OpenAiModel, with the same fallback.
            questionAnalysis.Configure(new AnswerProviderConfiguration(
                "OpenAI Responses API",
                string.IsNullOrWhiteSpace(QuestionAnalysisModel) ? "gpt-4.1-mini" : QuestionAnalysisModel,
                EffectiveOpenAiKey,
                openAi.CurrentConfiguration.Endpoint));
        }

        if (_preparedAnswerSemanticMatcher is IConfigurablePreparedAnswerSemanticMatcher preparedMatcher)
        {
            preparedMatcher.Configure(new AnswerProviderConfiguration(
                "OpenAI Responses API",
                string.IsNullOrWhiteSpace(QuestionAnalysisModel) ? "gpt-4.1-mini" : QuestionAnalysisModel,
                EffectiveOpenAiKey,
                openAi.CurrentConfiguration.Endpoint));
        }

        // HasApiKey is read after Configure, so the message reflects the key that was just
        // applied.
        OpenAiStatus = openAi.CurrentConfiguration.HasApiKey
            ? "AI assistant is ready for interview responses."
            : "AI features require an API key before starting a live meeting.";
    }

    private void ClearPersonalContextEditor()
    {
        // Resets the editor to its defaults. CanEditPersonalContextScope is raised by hand because
        // it depends on the cleared selection.
        SelectedPersonalContextEntry = null;
        PersonalContextCategory = "WorkExperience";
        PersonalContextTitle = string.Empty;
        PersonalContextContent = string.Empty;
        PersonalContextTags = string.Empty;
        PersonalContextSourceKind = "manual";
        PersonalContextSourceDescription = string.Empty;
        SelectedPersonalContextScope = "Reusable";
        OnPropertyChanged(nameof(CanEditPersonalContextScope));
    }

    private void ClearPreparedAnswerEditor()
    {
        // Resets the editor to defaults: new entries start enabled, and the "All interviews" scope
        // maps to Reusable when saved.
        SelectedPreparedAnswer = null;
        PreparedCanonicalQuestion = string.Empty;
        PreparedExactAnswer = string.Empty;
        PreparedCategory = string.Empty;
        PreparedTags = string.Empty;
        PreparedVariationsText = string.Empty;
        PreparedEnabled = true;
        SelectedPreparedScope = "All interviews";
    }

    public async Task RefreshPreparedAnswersAsync()
    {
        try
        {
            // When PreparedAllProfiles is set, a second query limited to the current profile
            // supplies the eligible count, while the first query supplies the list. Both counts
            // are taken before the search filter, so searching does not change them.
            var entries = await _dataStore.ListPreparedAnswersAsync(SelectedProfile?.Id, PreparedAllProfiles);
            var eligibleEntries = entries;
            if (PreparedAllProfiles)
            {
                eligibleEntries = await _dataStore.ListPreparedAnswersAsync(SelectedProfile?.Id, false);
            }

            _eligiblePreparedAnswerCount = eligibleEntries.Count(entry => entry.IsEnabled);
            _totalPreparedAnswerCount = entries.Count;
            OnPropertyChanged(nameof(HasPreparedAnswers));
            OnPropertyChanged(nameof(HasNoPreparedAnswers));
            OnPropertyChanged(nameof(MeetingPreparationDashboardItems));
            var search = PreparedSearchText.Trim();
            // The search is a case-insensitive substring match on the question, answer, category
            // and tags joined with spaces. For example, "sql" matches an entry tagged "SQL".
            var visible = string.IsNullOrEmpty(search)
                ? entries
                : entries.Where(x => $"{x.CanonicalQuestion} {x.ExactAnswer} {x.Category} {string.Join(' ', x.Tags)}"
                    .Contains(search, StringComparison.OrdinalIgnoreCase));
            PreparedAnswers.Clear();
            foreach (var entry in visible)
            {
                PreparedAnswers.Add(entry);
            }

            PreparedStatus = $"{PreparedAnswers.Count} prepared answer(s) available.";
        }
        catch (Exception exception)
        {
            // If a query fails, only the status changes; the counts and the visible list keep
            // their earlier values.
            PreparedStatus = $"Prepared Q&A refresh failed: {exception.Message}";
        }
    }

    public async Task SavePreparedAnswerAsync()
    {
        // Any scope text other than "All interviews" is saved as profile-scoped, which needs a
        // selected profile.
        var scope = SelectedPreparedScope == "All interviews"
            ? PreparedAnswerScope.Reusable
            : PreparedAnswerScope.InterviewProfile;
        if (scope == PreparedAnswerScope.InterviewProfile && SelectedProfile is null)
        {
            PreparedStatus = "Select an interview profile before saving profile-scoped Prepared Q&A.";
            return;
        }

        try
        {
            // A null id means the upsert creates a new entry. Variation lines are split on CRLF or
            // LF, trimmed, and blank lines are dropped.
            var preservedId = SelectedPreparedAnswer?.Id;
            await _dataStore.UpsertPreparedAnswerAsync(new PreparedAnswerUpsert(
                preservedId,
                scope,
                scope == PreparedAnswerScope.Reusable ? null : SelectedProfile!.Id,
                PreparedCanonicalQuestion,
                PreparedExactAnswer,
                PreparedCategory,
                ParseTags(PreparedTags),
                PreparedEnabled,
                PreparedVariationsText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
            await RefreshPreparedAnswersAsync();
            // A new entry has no preserved id, so it is selected again by matching canonical
            // question text; if several share that text, the first in the refreshed list wins.
            SelectedPreparedAnswer = PreparedAnswers.FirstOrDefault(x => x.Id == preservedId)
                                     ?? PreparedAnswers.FirstOrDefault(x => x.CanonicalQuestion == PreparedCanonicalQuestion);
            PreparedStatus = "Prepared answer saved.";
        }
        catch (Exception exception)
        {
            // Any exception from the upsert or the refresh is reported as a validation failure.
            PreparedStatus = $"Prepared answer validation failed: {exception.Message}";
        }
    }

    public async Task DeletePreparedAnswerAsync()
    {
        if (SelectedPreparedAnswer is null)
        {
            PreparedStatus = "Select a prepared answer to delete.";
            return;
        }

        // The delete call is not wrapped in a try, so store failures reach the caller and the
        // editor is not cleared.
        await _dataStore.DeletePreparedAnswerAsync(SelectedPreparedAnswer.Id);
        ClearPreparedAnswerEditor();
        await RefreshPreparedAnswersAsync();
        PreparedStatus = "Prepared answer deleted.";
    }

    /// <summary>
    /// Splits on commas, trims, and removes duplicates without regard to case, keeping the first
    /// spelling. For example, "SQL, sql, ,Azure" becomes ["SQL", "Azure"].
    /// </summary>
    private static IReadOnlyList<string> ParseTags(string tags)
        => tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static string FormatPersonalContextRetrievalDiagnostics(
        PersonalContextRetrievalResult result)
    {
        // A header block of retrieval settings and counts comes first, then one line per match.
        var lines = new List<string>
        {
            result.Summary,
            $"Threshold: {result.MinimumScore:F2}",
            $"Max results: {result.MaxResults}",
            $"Eligible reusable: {result.EligibleReusableCount}",
            $"Eligible active profile: {result.EligibleActiveProfileCount}",
            $"Excluded other profiles: {result.ExcludedOtherProfileCount}"
        };

        // Each score is shown to three decimals, against the threshold's two. The profile id in
        // brackets is added only for profile-scoped entries.
        lines.AddRange(result.Matches.Select(match =>
            $"{match.Score:F3} | {match.Entry.ScopeDisplayName}" +
            (match.Entry.Scope == PersonalContextScope.InterviewProfile
                ? $" [{match.Entry.MeetingProfileId}]"
                : string.Empty) +
            $" | {match.Entry.Category} | {match.Entry.Title} | {match.Reason}"));

        return string.Join(Environment.NewLine, lines);
    }

    private async Task ResetSimulationAndAudioAsync()
    {
        // Ends the current session as not interrupted, then starts meeting mode again.
        await EndSessionCoreAsync("Simulation reset", interrupted: false);
        await StartMeetingModeAsync();
    }

    private async Task StartLiveAudioAndTranscriptionNoLockAsync(CancellationToken cancellationToken)
    {
        // Both devices are required before anything starts.
        if (SelectedMeetingAudioDevice is null || SelectedMicrophoneDevice is null)
        {
            throw new InvalidOperationException("Live audio devices are not selected.");
        }

        // The capture and transcription steps run one after another; the first failure throws, so
        // later steps and recovery do not run, and sources started earlier are left running for
        // the caller to stop.
        await EnsureLiveCaptureAsync(AudioSourceKind.RemoteMeetingAudio, SelectedMeetingAudioDevice, cancellationToken);
        await EnsureLiveCaptureAsync(AudioSourceKind.LocalMicrophone, SelectedMicrophoneDevice, cancellationToken);

        await EnsureLiveTranscriptionAsync(AudioSourceKind.RemoteMeetingAudio, cancellationToken);
        await EnsureLiveTranscriptionAsync(AudioSourceKind.LocalMicrophone, cancellationToken);
        // Recovery starts only after both captures and both transcriptions have succeeded, using
        // the same devices and speech options.
        _liveAudioRecovery.Start(
            SelectedMeetingAudioDevice,
            SelectedMicrophoneDevice,
            CreateSpeechOptions(AudioSourceKind.RemoteMeetingAudio),
            CreateSpeechOptions(AudioSourceKind.LocalMicrophone),
            cancellationToken);
        SpeechToTextStatus = "Live speech recognition is listening to Meeting Audio and Microphone.";
    }

    private async Task EnsureLiveCaptureAsync(
        AudioSourceKind sourceKind,
        AudioEndpointDevice selectedDevice,
        CancellationToken cancellationToken)
    {
        var snapshot = _audioCaptureService.GetSnapshot(sourceKind);
        // A running capture is stopped first if it uses a different device or default flag. The
        // ids are compared with ordinal rules, so a difference only in letter case still counts as
        // a different device.
        if (snapshot.State == AudioCaptureState.Capturing
            && (snapshot.RequestedDevice is null
                || snapshot.RequestedDevice.IsSystemDefaultOption != selectedDevice.IsSystemDefaultOption
                || !string.Equals(snapshot.RequestedDevice.Id, selectedDevice.Id, StringComparison.Ordinal)))
        {
            await _audioCaptureService.StopAsync(sourceKind, cancellationToken);
        }

        await _audioCaptureService.StartAsync(sourceKind, selectedDevice, cancellationToken);
        var captureSnapshot = _audioCaptureService.GetSnapshot(sourceKind);
        // The snapshot is applied before the state check, so a failure shows up in the capture
        // status and diagnostics before the exception is thrown.
        ApplyAudioSnapshot(captureSnapshot);
        if (captureSnapshot.State != AudioCaptureState.Capturing)
        {
            throw new InvalidOperationException(
                $"{DescribeSource(sourceKind)} capture is unavailable.");
        }
    }

    private async Task EnsureLiveTranscriptionAsync(
        AudioSourceKind sourceKind,
        CancellationToken cancellationToken)
    {
        await _audioTranscriptionService.StartAsync(
            sourceKind,
            CreateSpeechOptions(sourceKind),
            cancellationToken);
        var transcriptionSnapshot = _audioTranscriptionService.GetSnapshot(sourceKind);
        ApplyTranscriptionSnapshot(transcriptionSnapshot);
        // Only a Connected state counts as success; any other state throws after the status has
        // been shown.
        if (transcriptionSnapshot.State != SpeechToTextConnectionState.Connected)
        {
            throw new InvalidOperationException(
                $"{DescribeSource(sourceKind)} speech recognition is unavailable.");
        }
    }

    private async Task StopLiveProvidersNoThrowAsync()
    {
        // Each stop is wrapped on its own, so a failure is logged and the later stops still run.
        // Recovery is stopped first, the reverse of the startup order.
        try { await _liveAudioRecovery.StopAsync(); }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Audio recovery cleanup failed; lifecycle cleanup continues.");
        }

        try { await _audioTranscriptionService.StopAllAsync(); }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Speech recognition cleanup failed; lifecycle cleanup continues.");
        }

        try { await _audioCaptureService.StopAllAsync(); }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Audio capture cleanup failed; lifecycle cleanup continues.");
        }
    }

    private async Task EnsureAudioDevicesAsync()
    {
        // A list with at most one entry triggers a refresh of both lists.
        if (MeetingAudioDevices.Count <= 1 || MicrophoneDevices.Count <= 1)
        {
            await RefreshAudioDevicesAsync();
        }
    }

    private static void ReplaceDevices(ObservableCollection<AudioEndpointDevice> target, IReadOnlyList<AudioEndpointDevice> devices)
    {
        // Clears and refills the same collection instance rather than replacing it, so existing
        // bindings keep pointing at it.
        target.Clear();
        foreach (var device in devices)
        {
            target.Add(device);
        }
    }

    private static IReadOnlyList<AudioEndpointDevice> WithResolvedDefaultDisplay(
        IReadOnlyList<AudioEndpointDevice> devices,
        AudioEndpointDevice? resolvedDefault)
    {
        // With no resolved default, the list is returned unchanged.
        if (resolvedDefault is null)
        {
            return devices;
        }

        // Only the default-option entry is copied with a new FriendlyName taken from the resolved
        // device's DisplayName; the other entries pass through as they are.
        return devices.Select(device => device.IsSystemDefaultOption
            ? device with { FriendlyName = resolvedDefault.DisplayName }
            : device).ToArray();
    }
}
