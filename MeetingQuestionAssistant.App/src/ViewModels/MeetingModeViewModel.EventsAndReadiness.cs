/*
 * Holds the meeting-mode logic for several tasks: browsing and deleting stored interview history,
 * moving audio and transcription events onto the UI dispatcher, and sending speech-to-text
 * transcripts to guided onboarding or the question engine. It also steps between past and live
 * session questions, builds readiness checklists, and loads runtime settings and credentials.
 * Deletion takes two steps: a delete command sets `_deleteAllHistoryConfirmationVisible`, and the
 * confirm method reads it later. Session navigation shares `_latestMeetingSnapshot` and
 * `_displayedSessionQuestionId`. Readiness values are computed properties, so input changes must
 * be followed by `NotifyReadinessChanged`.
 */
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    /// <summary>
    /// Maps a detected question to a history record. `CandidateFollowUp` becomes "Follow-up" and
    /// every other kind "Standalone". `PreparedAnswer` becomes "Prepared", `None` becomes "None",
    /// and any other source "AI". The completed flag is true for both `Complete` and `Abandoned`,
    /// and the last argument is always an empty string array.
    /// </summary>
    private static MeetingHistoryItem ToHistoryItem(
        string sessionId,
        DetectedQuestion question,
        DateTimeOffset timestamp,
        bool interrupted) =>
        new(
            question.Id,
            sessionId,
            question.DetectionSequence,
            timestamp,
            question.OriginalText,
            question.ActionableQuestionText,
            question.Kind == QuestionKind.CandidateFollowUp ? "Follow-up" : "Standalone",
            question.LinkedQuestionId,
            question.RequestedSubtopics,
            question.AnswerText,
            question.AnswerSource switch
            {
                AnswerSource.PreparedAnswer => "Prepared",
                AnswerSource.None => "None",
                _ => "AI"
            },
            question.Match?.Confidence,
            question.State is QuestionState.Complete or QuestionState.Abandoned,
            interrupted,
            question.Metrics.TimeToFirstSpeakableSentenceMs,
            Array.Empty<string>());

    /// <summary>
    /// Reloads the session list from the data store. The list is cleared only after the fetch
    /// succeeds, so a failed load keeps the previous sessions on screen and shows an error status
    /// instead.
    /// </summary>
    private async Task RefreshMeetingHistoryAsync()
    {
        try
        {
            var sessions = await _dataStore.ListMeetingHistorySessionsAsync(CancellationToken.None);
            MeetingHistorySessions.Clear();
            foreach (var session in sessions) MeetingHistorySessions.Add(session);
            // The two flags are raised explicitly after repopulating, so bindings re-read them
            // once the collection holds the new sessions.
            OnPropertyChanged(nameof(HasMeetingHistorySessions));
            OnPropertyChanged(nameof(HasNoMeetingHistorySessions));
            // A successful load wipes any earlier error or confirmation text.
            HistoryStatus = string.Empty;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Loading interview history failed.");
            HistoryStatus = "Interview history could not be loaded.";
        }
    }

    /// <summary>
    /// With no selected session, the detail list is emptied without calling the store.
    /// </summary>
    private async Task LoadSelectedMeetingHistoryAsync()
    {
        if (SelectedMeetingHistorySession is null)
        {
            SelectedMeetingHistoryItems.Clear();
            return;
        }
        try
        {
            var detail = await _dataStore.GetMeetingHistorySessionAsync(SelectedMeetingHistorySession.Id, CancellationToken.None);
            // Clearing happens after the await, so earlier items stay visible if the fetch throws.
            // A null detail leaves the list empty.
            SelectedMeetingHistoryItems.Clear();
            if (detail is null)
                return;
            foreach (var item in detail.Items) SelectedMeetingHistoryItems.Add(item);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Loading interview history detail failed.");
            HistoryStatus = "Interview history details could not be loaded.";
        }
    }

    /// <summary>
    /// Only arms the confirmation prompt and deletes nothing; it returns an already completed task.
    /// Without a selection, no state changes.
    /// </summary>
    private Task DeleteSelectedMeetingHistoryAsync()
    {
        if (SelectedMeetingHistorySession is not null)
        {
            // A false flag tells the confirm step to delete only the selected session.
            _deleteAllHistoryConfirmationVisible = false;
            IsHistoryDeleteConfirmationVisible = true;
            HistoryStatus = $"Confirm deletion of {SelectedMeetingHistorySession.DisplayTitle}.";
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Arms the confirmation for wiping every stored session; no data is removed until
    /// confirmation.
    /// </summary>
    private Task DeleteAllMeetingHistoryAsync()
    {
        _deleteAllHistoryConfirmationVisible = true;
        IsHistoryDeleteConfirmationVisible = true;
        HistoryStatus = "Confirm permanent deletion of all locally stored interview history.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Acts on whichever scope the last delete command armed. If the flag is false and the
    /// selection has since become null, nothing is deleted, but the view is still reset and
    /// refreshed.
    /// </summary>
    private async Task ConfirmMeetingHistoryDeletionAsync()
    {
        try
        {
            if (_deleteAllHistoryConfirmationVisible)
                await _dataStore.DeleteAllMeetingHistoryAsync(CancellationToken.None);
            else if (SelectedMeetingHistorySession is not null)
                await _dataStore.DeleteMeetingHistorySessionAsync(SelectedMeetingHistorySession.Id, CancellationToken.None);
            // On success the selection, detail list and both confirmation flags are reset before
            // reloading. On failure they are left as they were, so a retry targets the same scope.
            SelectedMeetingHistorySession = null;
            SelectedMeetingHistoryItems.Clear();
            _deleteAllHistoryConfirmationVisible = false;
            IsHistoryDeleteConfirmationVisible = false;
            // The refresh catches its own errors and sets its own status, so a reload failure
            // never reaches this catch block.
            await RefreshMeetingHistoryAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Deleting interview history failed.");
            HistoryStatus = "Interview history could not be deleted.";
        }
    }

    /// <summary>
    /// Applies the snapshot directly when already on the UI thread or when no WPF `Application`
    /// exists. Otherwise it queues the work on the dispatcher without awaiting it.
    /// </summary>
    private void OnAudioCaptureChanged(object? sender, AudioCaptureChangedEventArgs e)
    {
        if (_dispatcher.CheckAccess() || Application.Current is null)
        {
            ApplyAudioSnapshot(e.Snapshot);
        }
        else
        {
            _ = _dispatcher.InvokeAsync(() => ApplyAudioSnapshot(e.Snapshot));
        }
    }

    private void OnAudioDevicesChanged(object? sender, AudioDeviceChangedEventArgs e)
    {
        // This handler always goes through the dispatcher, even on the UI thread. The device list
        // refresh runs after the status text is set.
        _ = _dispatcher.InvokeAsync(async () =>
        {
            AudioDeviceStatus = e.Description;
            await RefreshAudioDevicesAsync();
        });
    }

    private void OnLiveAudioRecoveryChanged(object? sender, LiveAudioRecoveryChangedEventArgs e)
    {
        // Keeps the newest snapshot per source kind, so a later event for the same source replaces
        // the earlier one. Microphone results go to the onboarding status; other sources go to the
        // device status. A null result clears the text.
        void Apply()
        {
            _audioRecoverySnapshots[e.Snapshot.SourceKind] = e.Snapshot;
            ApplyRecoverySnapshot(e.Snapshot);
            if (e.Snapshot.SourceKind == AudioSourceKind.LocalMicrophone)
                OnboardingStatus = e.Snapshot.LastResult ?? string.Empty;
            else
                AudioDeviceStatus = e.Snapshot.LastResult ?? string.Empty;
        }

        if (_dispatcher.CheckAccess() || Application.Current is null)
            Apply();
        else
            _ = _dispatcher.InvokeAsync(Apply);
    }

    private void OnAudioTranscriptionChanged(object? sender, AudioTranscriptionChangedEventArgs e)
    {
        if (_dispatcher.CheckAccess() || Application.Current is null)
        {
            ApplyTranscriptionSnapshot(e.Snapshot);
        }
        else
        {
            _ = _dispatcher.InvokeAsync(() => ApplyTranscriptionSnapshot(e.Snapshot));
        }
    }

    /// <summary>
    /// The transcript task is started and discarded on both paths; its completion is not awaited
    /// here.
    /// </summary>
    private void OnSpeechToTextTranscriptReceived(object? sender, SpeechToTextTranscriptEventArgs e)
    {
        if (_dispatcher.CheckAccess() || Application.Current is null)
            _ = HandleSpeechToTextTranscriptAsync(e.Transcript);
        else
            _ = _dispatcher.InvokeAsync(async () => await HandleSpeechToTextTranscriptAsync(e.Transcript));
    }

    /// <summary>
    /// During guided onboarding only microphone transcripts are used, and remote meeting audio is
    /// dropped. Outside onboarding, transcripts go to the engine, labelled "REMOTE_STT" for remote
    /// audio and "USER_STT" otherwise. With no engine, transcripts are ignored.
    /// </summary>
    public async Task HandleSpeechToTextTranscriptAsync(SpeechToTextTranscript transcript)
    {
        if (IsGuidedOnboardingActive)
        {
            if (transcript.SourceKind == AudioSourceKind.LocalMicrophone)
            {
                _guidedOnboarding.CaptureTranscript(transcript);
                ApplyGuidedOnboardingState();
                // A final transcript is committed as the answer; a partial one is only shown live.
                OnboardingStatus = transcript.IsFinal
                    ? "Final microphone transcript committed. Review or edit the answer before continuing."
                    : "Listening—partial transcript is shown live and has not been committed.";
            }
            return;
        }

        if (_engine is null) return;
        await _engine.EnqueueTranscriptEventAsync(new TranscriptEvent(
            transcript.EventType,
            transcript.ToTranscriptSource(),
            transcript.Text,
            transcript.SegmentId,
            transcript.SourceKind == AudioSourceKind.RemoteMeetingAudio ? "REMOTE_STT" : "USER_STT"));
    }

    /// <summary>
    /// While onboarding is still asking questions, this just shows the next question. Otherwise it
    /// ends onboarding, stops microphone transcription and then capture, and turns the collected
    /// answers into review candidates.
    /// </summary>
    private async Task ContinueOrExtractGuidedOnboardingAsync()
    {
        if (_guidedOnboarding.State == GuidedOnboardingState.Questioning)
        {
            ApplyGuidedOnboardingState();
            OnboardingStatus = "Ready for the next answer.";
            return;
        }

        IsGuidedOnboardingActive = false;
        OnboardingLivePartial = string.Empty;
        OnboardingStatus = "Onboarding complete. Extracting unapproved review candidates...";
        await _audioTranscriptionService.StopAsync(AudioSourceKind.LocalMicrophone, CancellationToken.None);
        await _audioCaptureService.StopAsync(AudioSourceKind.LocalMicrophone, CancellationToken.None);
        // Without an extraction provider, onboarding stays ended but no candidates are created.
        if (_contextExtractionProvider is null)
        {
            OnboardingStatus = "Onboarding answers are complete, but the extraction provider is unavailable.";
            return;
        }
        var service = new ContextImportService(_dataStore, _contextExtractionProvider);
        // With no selected profile, an empty profile id is sent.
        var result = await service.ExtractGuidedOnboardingCandidatesAsync(new GuidedOnboardingExtractionRequest(SelectedProfile?.Id ?? string.Empty, _guidedOnboarding.Answers, "Guided voice onboarding interview"), CancellationToken.None);
        // On failure the provider's error becomes the status, and the existing candidate list is
        // left untouched.
        if (!result.IsSuccess)
        {
            OnboardingStatus = result.ErrorMessage;
            return;
        }
        // Replaces any previous candidates with the new ones; each stays pending until approved or
        // rejected.
        ContextImportCandidates.Clear();
        foreach (var candidate in result.Candidates)
            ContextImportCandidates.Add(new ContextImportCandidateViewModel(candidate));
        ContextImportStatus = $"Created {result.Candidates.Count} guided-onboarding candidates. They remain pending until explicitly approved or rejected below.";
        OnboardingStatus = $"Extraction complete: {result.Candidates.Count} pending candidate(s). Use the existing candidate review controls.";
    }

    /// <summary>
    /// With no current question nothing is updated, so the fields keep their previous values.
    /// Progress is shown 1-based: `CurrentIndex` 0 with 5 questions gives "Question 1 of 5".
    /// </summary>
    private void ApplyGuidedOnboardingState()
    {
        var question = _guidedOnboarding.CurrentQuestion;
        if (question is null) return;
        OnboardingTopic = question.Topic;
        OnboardingQuestion = question.Prompt;
        OnboardingProgress = $"Question {_guidedOnboarding.CurrentIndex + 1} of {_guidedOnboarding.QuestionCount}";
        OnboardingCapturedAnswer = _guidedOnboarding.EditableAnswer;
        OnboardingLivePartial = _guidedOnboarding.LivePartialTranscript;
    }

    /// <summary>
    /// Steps the display back one question. It starts from the shown question, or from the active
    /// question if none is shown. For questions [A, B, C] with C shown, the index is 2, so B is
    /// applied. An unknown id gives index 0, and at the first question nothing happens.
    /// </summary>
    public void ShowPreviousAnswer()
    {
        var snapshot = _latestMeetingSnapshot;
        if (snapshot is null || snapshot.Questions.Count == 0) return;
        var currentId = string.IsNullOrWhiteSpace(_displayedSessionQuestionId)
            ? snapshot.ActiveQuestionId
            : _displayedSessionQuestionId;
        var index = snapshot.Questions
            .Select((question, position) => new { question, position })
            .FirstOrDefault(item => item.question.Id == currentId)?.position ?? 0;
        if (index <= 0) return;
        ApplySessionQuestion(snapshot.Questions[index - 1]);
        // Clears the live-update flag whenever the view moves to an earlier question.
        LiveUpdateAvailable = false;
    }

    public void ReturnToLive()
    {
        ApplyLiveSessionContent();
        LiveUpdateAvailable = false;
    }

    /// <summary>
    /// Shows the active question of the latest snapshot. A null snapshot, or no matching question,
    /// clears the displayed id and shows placeholder texts.
    /// </summary>
    private void ApplyLiveSessionContent()
    {
        var currentQuestion = _latestMeetingSnapshot?.Questions
            .FirstOrDefault(question => question.Id == _latestMeetingSnapshot.ActiveQuestionId);
        if (currentQuestion is null)
        {
            _displayedSessionQuestionId = string.Empty;
            SessionQuestion = "Listening for a question...";
            SessionAnswer = "Your answer will appear here.";
            SessionAnswerSource = string.Empty;
            SessionSpeakingTime = string.Empty;
        }
        else
        {
            ApplySessionQuestion(currentQuestion);
        }
        // These properties depend on the displayed-question field, which is set directly, so their
        // changes must be raised by hand.
        OnPropertyChanged(nameof(DisplayedSessionQuestionId));
        OnPropertyChanged(nameof(IsViewingLive));
        OnPropertyChanged(nameof(SessionViewLabel));
        OnPropertyChanged(nameof(LiveQuestionId));
    }

    /// <summary>
    /// Marks the question as displayed. A blank answer shows a "preparing" placeholder. Speaking
    /// time appears only when positive, so 45 gives "About 45 sec" and 0 gives nothing.
    /// </summary>
    private void ApplySessionQuestion(MeetingQuestionSnapshot question)
    {
        _displayedSessionQuestionId = question.Id;
        SessionQuestion = question.Question;
        SessionAnswer = string.IsNullOrWhiteSpace(question.Answer)
            ? "Preparing this answer..."
            : question.Answer;
        SessionAnswerSource = question.AnswerSource;
        SessionSpeakingTime = question.EstimatedSpeakingSeconds > 0
            ? $"About {question.EstimatedSpeakingSeconds} sec"
            : string.Empty;
        OnPropertyChanged(nameof(DisplayedSessionQuestionId));
        OnPropertyChanged(nameof(IsViewingLive));
        OnPropertyChanged(nameof(SessionViewLabel));
        OnPropertyChanged(nameof(LiveQuestionId));
    }

    /// <summary>
    /// Finds the first readiness item whose state is not "Ready". The item list order sets
    /// priority: meeting audio first, profile last. When everything is ready, `FirstOrDefault`
    /// returns a default tuple with a null name, which yields an empty string meaning no failure.
    /// Profile problems point to Interview Profiles; all others point to Settings.
    /// </summary>
    private string GetReadinessFailure()
    {
        var firstFailure = GetReadinessItems().FirstOrDefault(item => item.State != "Ready");
        return string.IsNullOrWhiteSpace(firstFailure.Name)
            ? string.Empty
            : firstFailure.Name == "Interview profile"
                ? $"Profile needs attention. {firstFailure.Detail} Open Interview Profiles to finish it before starting."
                : $"{firstFailure.Name} is not ready. {firstFailure.Detail} Open Settings and correct it before starting.";
    }

    /// <summary>
    /// One line per readiness item, in "Name: State — Detail" form.
    /// </summary>
    public string MeetingReadinessSummary =>
        string.Join(Environment.NewLine,
            GetReadinessItems().Select(item => $"{item.Name}: {item.State} — {item.Detail}"));

    public IReadOnlyList<MeetingReadinessDisplayItem> MeetingReadinessItems =>
        [.. GetReadinessItems().Select(item => new MeetingReadinessDisplayItem(item.Name, item.State, item.Detail))];

    /// <summary>
    /// `_isRefreshingProfileSelector` is held while the options are rebuilt and is reset in
    /// `finally`, even if an exception occurs. The first option has a null id, so a null
    /// `SelectedProfile` selects it. A non-null profile must have its id among `Profiles`, because
    /// `First` needs a match.
    /// </summary>
    private void RefreshActiveProfileOptions()
    {
        _isRefreshingProfileSelector = true;
        try
        {
            ActiveProfileOptions.Clear();
            ActiveProfileOptions.Add(new ProfileSelectionOption(null, "No profile selected"));
            foreach (var profile in Profiles)
                ActiveProfileOptions.Add(new ProfileSelectionOption(profile.Id, profile.DisplayName));
            SelectedActiveProfileOption = ActiveProfileOptions.First(option => option.ProfileId == SelectedProfile?.Id);
            OnPropertyChanged(nameof(HasProfiles));
            OnPropertyChanged(nameof(HasNoProfiles));
        }
        finally
        {
            _isRefreshingProfileSelector = false;
        }
    }

    /// <summary>
    /// Returns nothing when no profile is selected. Unlike the readiness checklist, missing
    /// prepared answers show as "Optional" rather than a failure. Audio is ready only when both
    /// devices are ready.
    /// </summary>
    public IReadOnlyList<MeetingReadinessDisplayItem> MeetingPreparationDashboardItems
    {
        get
        {
            if (SelectedProfile is null) return [];
            var output = DescribeDeviceReadiness(SelectedMeetingAudioDevice, _hasDefaultMeetingAudioDevice,
                "Choose an output device in Settings.");
            var microphone = DescribeDeviceReadiness(SelectedMicrophoneDevice, _hasDefaultMicrophoneDevice,
                "Choose a microphone in Settings.");
            var audioReady = output.State == "Ready" && microphone.State == "Ready";
            // AI counts as ready in "Manual" mode, when the provider is not configurable, or when
            // its configuration has an API key.
            var aiReady = SelectedSimulationMode == "Manual" ||
                _answerProvider is not IConfigurableAnswerGenerationProvider provider || provider.CurrentConfiguration.HasApiKey;
            return
            [
                new(
                    "Resume",
                    string.IsNullOrWhiteSpace(SelectedProfile.SubmittedResumeFileName) ? "Missing" : "Ready",
                    string.IsNullOrWhiteSpace(SelectedProfile.SubmittedResumeFileName)
                        ? "Add the submitted resume in Interview Profiles."
                        : SelectedProfile.SubmittedResumeFileName),
                new(
                    "Job description",
                    string.IsNullOrWhiteSpace(SelectedProfile.JobDescription) ? "Missing" : "Ready",
                    string.IsNullOrWhiteSpace(SelectedProfile.JobDescription)
                        ? "Add the job description in Interview Profiles."
                        : "Loaded for this interview."),
                new(
                    "Prepared answers",
                    _eligiblePreparedAnswerCount > 0 ? "Ready" : "Optional",
                    _eligiblePreparedAnswerCount > 0
                        ? $"{_eligiblePreparedAnswerCount} enabled answer(s) available."
                        : "Add exact answers in Prepared Q&A if useful."),
                new(
                    "Audio",
                    audioReady ? "Ready" : "Needs setup",
                    audioReady
                        ? "Meeting audio and microphone are ready."
                        : "Choose available devices in Settings."),
                new(
                    "AI",
                    aiReady ? "Ready" : "Needs setup",
                    aiReady
                        ? "AI answer fallback is configured."
                        : "Add an OpenAI API key in Settings.")
            ];
        }
    }

    /// <summary>
    /// All three properties are computed on every read, so this must be called after any input they
    /// use changes.
    /// </summary>
    private void NotifyReadinessChanged()
    {
        OnPropertyChanged(nameof(MeetingReadinessSummary));
        OnPropertyChanged(nameof(MeetingReadinessItems));
        OnPropertyChanged(nameof(MeetingPreparationDashboardItems));
    }

    /// <summary>
    /// Builds the five-item checklist in priority order. Speech recognition is checked only in live
    /// mode, where it needs a key plus either a region or an endpoint. The profile detail is
    /// prefixed with the profile's display name when one is selected.
    /// </summary>
    private IReadOnlyList<(string Name, string State, string Detail)> GetReadinessItems()
    {
        var readiness = _profileReadinessEvaluator.Evaluate(SelectedProfile);
        var profileReadiness = (readiness.State,
            Detail: SelectedProfile is null ? readiness.Detail : $"{SelectedProfile.DisplayName}. {readiness.Detail}");
        var output = DescribeDeviceReadiness(SelectedMeetingAudioDevice, _hasDefaultMeetingAudioDevice,
            "Choose an output device in Settings.");
        var microphone = DescribeDeviceReadiness(SelectedMicrophoneDevice, _hasDefaultMicrophoneDevice,
            "Choose a microphone in Settings.");
        // Uses the effective key, so a newly typed key counts before it is saved.
        var hasAzureSpeech = !string.IsNullOrWhiteSpace(EffectiveSpeechKey) &&
            (!string.IsNullOrWhiteSpace(SpeechRegion) || !string.IsNullOrWhiteSpace(SpeechEndpoint));
        (string State, string Detail) speech = !IsLiveMode || hasAzureSpeech
            ? ("Ready", IsLiveMode ? "Azure Speech is configured." : "Not required for this mode.")
            : ("Not configured", "Add an Azure Speech key and region or endpoint in Settings.");
        var hasAi = SelectedSimulationMode == "Manual" ||
            _answerProvider is not IConfigurableAnswerGenerationProvider provider || provider.CurrentConfiguration.HasApiKey;
        (string State, string Detail) ai = hasAi
            ? ("Ready", "AI answer fallback is configured.")
            : ("Not configured", "Add an OpenAI API key in Settings.");

        return
        [
            ("Meeting audio", output.State, output.Detail),
            ("Microphone", microphone.State, microphone.Detail),
            ("Speech recognition", speech.State, speech.Detail),
            ("AI answers", ai.State, ai.Detail),
            ("Interview profile", profileReadiness.State, profileReadiness.Detail)
        ];
    }

    /// <summary>
    /// Three cases. A null device is "Not configured" with the caller's hint. The system-default
    /// option is ready only if Windows reports a default device. A specific saved device is ready
    /// only while it is active.
    /// </summary>
    private static (string State, string Detail) DescribeDeviceReadiness(
        AudioEndpointDevice? device,
        bool hasDefault,
        string missingDetail)
    {
        if (device is null) return ("Not configured", missingDetail);
        if (device.IsSystemDefaultOption)
        {
            return hasDefault
                ? ("Ready", device.DisplayName)
                : ("Device unavailable", "Windows has no active system default device.");
        }
        return device.IsActive
            ? ("Ready", device.DisplayName)
            : ("Needs attention", "The saved device is unavailable. Choose another in Settings.");
    }

    /// <summary>
    /// Loads stored settings and credentials, then lets non-blank environment variables override
    /// them. `_isLoadingRuntimeConfiguration` is set while properties are assigned and cleared in
    /// `finally`. Providers are configured and dependent properties raised only after it is
    /// cleared.
    /// </summary>
    private void LoadRuntimeConfiguration()
    {
        var configuration = _runtimeConfigurationStore.Load();
        _isLoadingRuntimeConfiguration = true;
        try
        {
            SpeechRegion = configuration.SpeechRegion;
            SpeechEndpoint = configuration.SpeechEndpoint;
            // Blank stored values fall back to "en-US" and a fixed default model name.
            SpeechLanguage = string.IsNullOrWhiteSpace(configuration.SpeechLanguage) ? "en-US" : configuration.SpeechLanguage;
            OpenAiModel = string.IsNullOrWhiteSpace(configuration.OpenAiModel) ? "gpt-4.1-mini" : configuration.OpenAiModel;
            QuestionAnalysisModel = string.IsNullOrWhiteSpace(configuration.QuestionAnalysisModel) ? "gpt-4.1-mini" : configuration.QuestionAnalysisModel;
            MeaningBasedPreparedAnswerMatchingEnabled = configuration.MeaningBasedPreparedAnswerMatchingEnabled;
            // Missing window preferences fall back to defaults. Width and height are validated
            // together, so each result comes from the same pair.
            var storedWindowPreferences = configuration.SessionWindowPreferences ?? DefaultSessionWindowPreferences();
            _sessionWindowPreferences = storedWindowPreferences with
            {
                Width = SessionWindowPlacement.ValidateSize(storedWindowPreferences.Width, storedWindowPreferences.Height).Width,
                Height = SessionWindowPlacement.ValidateSize(storedWindowPreferences.Width, storedWindowPreferences.Height).Height
            };
            SessionOpacity = _sessionWindowPreferences.Opacity;
            SessionAnswerFontSize = _sessionWindowPreferences.AnswerTextSize;
            SessionAlwaysOnTop = _sessionWindowPreferences.AlwaysOnTop;
            LiveSessionPrivacyEnabled = configuration.LiveSessionPrivacyEnabled;
            ShowDeveloperDiagnostics = configuration.ShowDeveloperDiagnostics;
            SaveMeetingHistory = configuration.SaveMeetingHistory;
            // Credentials are loaded separately from the settings; a missing credential becomes an
            // empty string.
            _loadedSpeechKey = _runtimeConfigurationStore.LoadCredential("azure-speech") ?? string.Empty;
            _loadedOpenAiApiKey = _runtimeConfigurationStore.LoadCredential("openai") ?? string.Empty;

            // Environment variables win over stored values for the speech key, region and
            // endpoint, and for the OpenAI key and both model names. Blank variables are ignored.
            var environmentSpeechKey = Environment.GetEnvironmentVariable("SPEECH_KEY");
            if (!string.IsNullOrWhiteSpace(environmentSpeechKey)) _loadedSpeechKey = environmentSpeechKey;
            var environmentRegion = Environment.GetEnvironmentVariable("SPEECH_REGION");
            if (!string.IsNullOrWhiteSpace(environmentRegion)) SpeechRegion = environmentRegion;
            var environmentEndpoint = Environment.GetEnvironmentVariable("ENDPOINT");
            if (!string.IsNullOrWhiteSpace(environmentEndpoint)) SpeechEndpoint = environmentEndpoint;
            var environmentOpenAiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
            if (!string.IsNullOrWhiteSpace(environmentOpenAiKey)) _loadedOpenAiApiKey = environmentOpenAiKey;
            var environmentOpenAiModel = Environment.GetEnvironmentVariable("OPENAI_MODEL");
            if (!string.IsNullOrWhiteSpace(environmentOpenAiModel)) OpenAiModel = environmentOpenAiModel;
            var environmentOpenAiQuestionModel = Environment.GetEnvironmentVariable("OPENAI_QUESTION_ANALYSIS_MODEL");
            if (!string.IsNullOrWhiteSpace(environmentOpenAiQuestionModel)) QuestionAnalysisModel = environmentOpenAiQuestionModel;
        }
        finally
        {
            _isLoadingRuntimeConfiguration = false;
        }
        // Runs after both keys and model names are final, so providers see the overridden values.
        ConfigureOpenAiProviders();
        OnPropertyChanged(nameof(SpeechCredentialState));
        OnPropertyChanged(nameof(SpeechAssistantStatus));
        OnPropertyChanged(nameof(SpeechKeyDisplay));
        OnPropertyChanged(nameof(OpenAiCredentialState));
        OnPropertyChanged(nameof(OpenAiAssistantStatus));
        OnPropertyChanged(nameof(OpenAiKeyDisplay));
        NotifyReadinessChanged();
    }

    /// <summary>
    /// A typed but unsaved key takes precedence; a blank input falls back to the loaded key.
    /// </summary>
    private string EffectiveSpeechKey =>
        !string.IsNullOrWhiteSpace(SpeechKey) ? SpeechKey : _loadedSpeechKey;

    private string EffectiveOpenAiKey =>
        !string.IsNullOrWhiteSpace(OpenAiApiKey) ? OpenAiApiKey : _loadedOpenAiApiKey;

    /// <summary>
    /// Reads the environment on every access rather than caching it.
    /// </summary>
    private bool HasEnvironmentSpeechOverride =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SPEECH_KEY"));

    private bool HasEnvironmentOpenAiOverride =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OPENAI_API_KEY"));


    /// <summary>
    /// A blank input only sets a status message and saves nothing. The store receives the key as
    /// typed, while memory keeps the trimmed value. The input is then cleared and the settings
    /// saved.
    /// </summary>
    private void SaveSpeechCredential()
    {
        if (string.IsNullOrWhiteSpace(SpeechKey))
        {
            SpeechToTextStatus = "Enter a new Azure Speech key to save it.";
            return;
        }
        _runtimeConfigurationStore.SaveCredential("azure-speech", SpeechKey);
        _loadedSpeechKey = SpeechKey.Trim();
        SpeechKey = string.Empty;
        SaveRuntimeConfiguration();
        SpeechToTextStatus = "Azure Speech credential saved for this Windows user.";
        OnPropertyChanged(nameof(SpeechCredentialState));
        OnPropertyChanged(nameof(SpeechAssistantStatus));
        OnPropertyChanged(nameof(SpeechKeyDisplay));
        NotifyReadinessChanged();
    }

    /// <summary>
    /// Removes the stored credential and clears both the loaded and typed keys. A `SPEECH_KEY`
    /// environment override is not re-read here; it applies again on the next configuration load.
    /// </summary>
    private void RemoveSpeechCredential()
    {
        _runtimeConfigurationStore.RemoveCredential("azure-speech");
        _loadedSpeechKey = string.Empty;
        SpeechKey = string.Empty;
        SpeechToTextStatus = "Azure Speech credential removed.";
        OnPropertyChanged(nameof(SpeechCredentialState));
        OnPropertyChanged(nameof(SpeechAssistantStatus));
        OnPropertyChanged(nameof(SpeechKeyDisplay));
        NotifyReadinessChanged();
    }
}
