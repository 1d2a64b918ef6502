/*
 * Backs the meeting-mode screen with bindable state for audio devices, speech and OpenAI
 * credentials, manual events, the personal-context and prepared-answer editors, context import and
 * guided onboarding, plus the async steps that load and drive them. Most setters change their
 * backing field through SetProperty and act only when it reports a change, often by saving the
 * runtime configuration and raising readiness or dependent-property notifications. InitializeAsync
 * loads configuration, profiles, context, prepared answers and audio devices once.
 * RefreshAudioDevicesAsync rebuilds both device lists and their selections. The start and stop
 * methods hand the chosen devices to the capture and transcription services and collect one status
 * line per source.
 */
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    /// <summary>
    /// A change refreshes the display text, saves the runtime configuration and updates readiness.
    /// Assigning the same device again does none of this, because SetProperty reports no change.
    /// </summary>
    public AudioEndpointDevice? SelectedMicrophoneDevice
    {
        get => _selectedMicrophoneDevice;
        set
        {
            if (SetProperty(ref _selectedMicrophoneDevice, value))
            {
                OnPropertyChanged(nameof(SelectedMicrophoneDeviceDisplay));
                SaveRuntimeConfiguration();
                NotifyReadinessChanged();
            }
        }
    }

    /// <summary>
    /// Chooses from three cases. If the system-default option is selected, it shows the resolved
    /// default name, or the fallback text when that name is blank. If a concrete device is
    /// selected, it shows that device's DisplayName. If nothing is selected, it shows the resolved
    /// default only when one was found, and otherwise "No speaker detected.". For example, with no
    /// selection, _hasDefaultMeetingAudioDevice true and an empty resolved name, the result is
    /// "Windows default speaker". The property has no backing field, so RefreshAudioDevicesAsync
    /// raises its change after updating these fields.
    /// </summary>
    public string SelectedMeetingAudioDeviceDisplay =>
        SelectedMeetingAudioDevice?.IsSystemDefaultOption == true
            ? string.IsNullOrWhiteSpace(_resolvedDefaultMeetingAudioDisplay)
                ? "Windows default speaker"
                : _resolvedDefaultMeetingAudioDisplay
            : SelectedMeetingAudioDevice?.DisplayName ?? (
                _hasDefaultMeetingAudioDevice
                    ? (string.IsNullOrWhiteSpace(_resolvedDefaultMeetingAudioDisplay)
                        ? "Windows default speaker"
                        : _resolvedDefaultMeetingAudioDisplay)
                    : "No speaker detected.");

    /// <summary>
    /// Same three-way choice as the meeting display, using the microphone selection, flag and
    /// resolved name, with "No microphone detected." when no default exists.
    /// </summary>
    public string SelectedMicrophoneDeviceDisplay =>
        SelectedMicrophoneDevice?.IsSystemDefaultOption == true
            ? string.IsNullOrWhiteSpace(_resolvedDefaultMicrophoneDisplay)
                ? "Windows default microphone"
                : _resolvedDefaultMicrophoneDisplay
            : SelectedMicrophoneDevice?.DisplayName ?? (
                _hasDefaultMicrophoneDevice
                    ? (string.IsNullOrWhiteSpace(_resolvedDefaultMicrophoneDisplay)
                        ? "Windows default microphone"
                        : _resolvedDefaultMicrophoneDisplay)
                    : "No microphone detected.");

    /// <summary>
    /// Status, level and diagnostic values have private setters, so only this class writes them.
    /// AudioDeviceStatus is overwritten by each refresh and by each start of audio.
    /// </summary>
    public string AudioDeviceStatus
    {
        get => _audioDeviceStatus;
        private set => SetProperty(ref _audioDeviceStatus, value);
    }

    public string MeetingAudioCaptureStatus
    {
        get => _meetingAudioCaptureStatus;
        private set => SetProperty(ref _meetingAudioCaptureStatus, value);
    }

    public string MicrophoneCaptureStatus
    {
        get => _microphoneCaptureStatus;
        private set => SetProperty(ref _microphoneCaptureStatus, value);
    }

    public double MeetingAudioLevel
    {
        get => _meetingAudioLevel;
        private set => SetProperty(ref _meetingAudioLevel, value);
    }

    public double MicrophoneAudioLevel
    {
        get => _microphoneAudioLevel;
        private set => SetProperty(ref _microphoneAudioLevel, value);
    }

    public string MeetingAudioDiagnostics
    {
        get => _meetingAudioDiagnostics;
        private set => SetProperty(ref _meetingAudioDiagnostics, value);
    }

    public string MicrophoneAudioDiagnostics
    {
        get => _microphoneAudioDiagnostics;
        private set => SetProperty(ref _microphoneAudioDiagnostics, value);
    }

    /// <summary>
    /// Unlike region and endpoint, changing the key neither saves the configuration nor updates
    /// readiness. The field only holds the typed text.
    /// </summary>
    public string SpeechKey
    {
        get => _speechKey;
        set => SetProperty(ref _speechKey, value);
    }

    /// <summary>
    /// An environment override takes precedence over a stored "azure-speech" credential. These
    /// computed strings have no backing field, so bound views see a new value only when a change is
    /// raised for their names.
    /// </summary>
    public string SpeechCredentialState =>
        HasEnvironmentSpeechOverride
            ? "Configured by environment"
            : _runtimeConfigurationStore.HasCredential("azure-speech")
                ? "Configured"
                : "Not configured";

    public string SpeechAssistantStatus =>
        HasEnvironmentSpeechOverride || _runtimeConfigurationStore.HasCredential("azure-speech")
            ? "Connected"
            : "Not configured";

    /// <summary>
    /// Masks the key whenever any credential source exists, so the text is never displayed.
    /// </summary>
    public string SpeechKeyDisplay =>
        HasEnvironmentSpeechOverride || _runtimeConfigurationStore.HasCredential("azure-speech")
            ? "********"
            : "No speech key saved.";

    /// <summary>
    /// Region and endpoint each save the configuration and update readiness on change.
    /// </summary>
    public string SpeechRegion
    {
        get => _speechRegion;
        set
        {
            if (SetProperty(ref _speechRegion, value))
            {
                SaveRuntimeConfiguration();
                NotifyReadinessChanged();
            }
        }
    }

    public string SpeechEndpoint
    {
        get => _speechEndpoint;
        set
        {
            if (SetProperty(ref _speechEndpoint, value))
            {
                SaveRuntimeConfiguration();
                NotifyReadinessChanged();
            }
        }
    }

    /// <summary>
    /// Language is saved on change but, unlike region and endpoint, does not trigger a readiness
    /// update.
    /// </summary>
    public string SpeechLanguage
    {
        get => _speechLanguage;
        set
        {
            if (SetProperty(ref _speechLanguage, value))
            {
                SaveRuntimeConfiguration();
            }
        }
    }

    public string SpeechToTextStatus
    {
        get => _speechToTextStatus;
        private set => SetProperty(ref _speechToTextStatus, value);
    }

    public string MeetingTranscriptionStatus
    {
        get => _meetingTranscriptionStatus;
        private set => SetProperty(ref _meetingTranscriptionStatus, value);
    }

    public string MicrophoneTranscriptionStatus
    {
        get => _microphoneTranscriptionStatus;
        private set => SetProperty(ref _microphoneTranscriptionStatus, value);
    }

    public string MeetingTranscriptionDiagnostics
    {
        get => _meetingTranscriptionDiagnostics;
        private set => SetProperty(ref _meetingTranscriptionDiagnostics, value);
    }

    public string MicrophoneTranscriptionDiagnostics
    {
        get => _microphoneTranscriptionDiagnostics;
        private set => SetProperty(ref _microphoneTranscriptionDiagnostics, value);
    }

    /// <summary>
    /// The manual event fields are plain editor values with no side effects on change.
    /// </summary>
    public string ManualSource
    {
        get => _manualSource;
        set => SetProperty(ref _manualSource, value);
    }

    public string ManualEventType
    {
        get => _manualEventType;
        set => SetProperty(ref _manualEventType, value);
    }

    public string ManualText
    {
        get => _manualText;
        set => SetProperty(ref _manualText, value);
    }

    public string RecentManualEventsText
    {
        get => _recentManualEventsText;
        private set => SetProperty(ref _recentManualEventsText, value);
    }

    /// <summary>
    /// Selecting an entry copies every field into the editor. Tags are joined with ", ", and any
    /// scope other than Reusable maps to "Selected interview profile". Clearing the selection
    /// leaves the editor fields as they were.
    /// </summary>
    public PersonalContextEntry? SelectedPersonalContextEntry
    {
        get => _selectedPersonalContextEntry;
        set
        {
            if (SetProperty(ref _selectedPersonalContextEntry, value) && value is not null)
            {
                PersonalContextCategory = value.Category;
                PersonalContextTitle = value.Title;
                PersonalContextContent = value.Content;
                PersonalContextTags = string.Join(", ", value.Tags);
                PersonalContextSourceKind = value.SourceKind;
                PersonalContextSourceDescription = value.SourceDescription;
                SelectedPersonalContextScope = value.Scope == PersonalContextScope.Reusable
                    ? "Reusable"
                    : "Selected interview profile";
            }

            // Raised for a cleared selection too, which makes the scope editable for a new entry.
            OnPropertyChanged(nameof(CanEditPersonalContextScope));
        }
    }

    public string PersonalContextCategory
    {
        get => _personalContextCategory;
        set => SetProperty(ref _personalContextCategory, value);
    }

    public string PersonalContextTitle
    {
        get => _personalContextTitle;
        set => SetProperty(ref _personalContextTitle, value);
    }

    public string PersonalContextContent
    {
        get => _personalContextContent;
        set => SetProperty(ref _personalContextContent, value);
    }

    public string PersonalContextTags
    {
        get => _personalContextTags;
        set => SetProperty(ref _personalContextTags, value);
    }

    public string PersonalContextSourceKind
    {
        get => _personalContextSourceKind;
        set => SetProperty(ref _personalContextSourceKind, value);
    }

    public string PersonalContextSourceDescription
    {
        get => _personalContextSourceDescription;
        set => SetProperty(ref _personalContextSourceDescription, value);
    }

    public string SelectedPersonalContextScope
    {
        get => _selectedPersonalContextScope;
        set => SetProperty(ref _selectedPersonalContextScope, value);
    }

    /// <summary>
    /// The scope is locked while an existing entry is selected, so it can be chosen only for a new
    /// entry.
    /// </summary>
    public bool CanEditPersonalContextScope => SelectedPersonalContextEntry is null;

    public string PersonalContextStatus
    {
        get => _personalContextStatus;
        private set => SetProperty(ref _personalContextStatus, value);
    }

    public string PersonalContextTestQuestion
    {
        get => _personalContextTestQuestion;
        set => SetProperty(ref _personalContextTestQuestion, value);
    }

    public string PersonalContextRetrievalDiagnostics
    {
        get => _personalContextRetrievalDiagnostics;
        private set => SetProperty(ref _personalContextRetrievalDiagnostics, value);
    }

    /// <summary>
    /// An unchanged assignment returns early. Otherwise the button text and heading are refreshed
    /// for both a new selection and a cleared one, and only a non-null answer is copied into the
    /// editor.
    /// </summary>
    public PreparedAnswer? SelectedPreparedAnswer
    {
        get => _selectedPreparedAnswer;
        set
        {
            if (!SetProperty(ref _selectedPreparedAnswer, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PreparedSaveButtonText));
            OnPropertyChanged(nameof(PreparedEditorHeading));

            if (value is not null)
            {
                PreparedCanonicalQuestion = value.CanonicalQuestion;
                PreparedExactAnswer = value.ExactAnswer;
                PreparedCategory = value.Category;
                PreparedTags = string.Join(", ", value.Tags);
                PreparedEnabled = value.IsEnabled;
                // Any scope other than Reusable is shown as "This interview". Variations are
                // joined with newlines, giving one variation per line in the text box.
                SelectedPreparedScope = value.Scope == PreparedAnswerScope.Reusable ? "All interviews" : "This interview";
                PreparedVariationsText = string.Join(
                    Environment.NewLine,
                    value.Variations.Select(x => x.VariationText));
            }
        }
    }

    public string PreparedCanonicalQuestion
    {
        get => _preparedCanonicalQuestion;
        set => SetProperty(ref _preparedCanonicalQuestion, value);
    }

    public string PreparedExactAnswer
    {
        get => _preparedExactAnswer;
        set => SetProperty(ref _preparedExactAnswer, value);
    }

    public string PreparedCategory
    {
        get => _preparedCategory;
        set => SetProperty(ref _preparedCategory, value);
    }

    public string PreparedTags
    {
        get => _preparedTags;
        set => SetProperty(ref _preparedTags, value);
    }

    public string PreparedVariationsText
    {
        get => _preparedVariationsText;
        set => SetProperty(ref _preparedVariationsText, value);
    }

    /// <summary>
    /// The scope is held as one of two display strings, and the two boolean properties below are
    /// derived from it. A change notifies both booleans and the description, so paired radio
    /// buttons stay in step.
    /// </summary>
    public string SelectedPreparedScope
    {
        get => _selectedPreparedScope;
        set
        {
            if (SetProperty(ref _selectedPreparedScope, value))
            {
                OnPropertyChanged(nameof(PreparedScopeDescription));
                OnPropertyChanged(nameof(UsePreparedAnswerForAllInterviews));
                OnPropertyChanged(nameof(UsePreparedAnswerForCurrentInterview));
            }
        }
    }

    /// <summary>
    /// Assigning false is ignored, so unchecking one option never clears the scope. The other
    /// option's setter is what switches the scope.
    /// </summary>
    public bool UsePreparedAnswerForAllInterviews
    {
        get => SelectedPreparedScope == "All interviews";
        set
        {
            if (value)
            {
                SelectedPreparedScope = "All interviews";
            }
        }
    }

    public bool UsePreparedAnswerForCurrentInterview
    {
        get => SelectedPreparedScope == "This interview";
        set
        {
            if (value)
            {
                SelectedPreparedScope = "This interview";
            }
        }
    }

    /// <summary>
    /// Any value other than "All interviews", including an empty string, yields the profile-only
    /// description.
    /// </summary>
    public string PreparedScopeDescription =>
        SelectedPreparedScope == "All interviews"
            ? "Available across all interview profiles"
            : "Only used for the active interview profile";

    public string PreparedSaveButtonText =>
        SelectedPreparedAnswer is null ? "Save Answer" : "Save Changes";

    public string PreparedEditorHeading =>
        SelectedPreparedAnswer is null ? "Create Prepared Answer" : "Edit Prepared Answer";

    /// <summary>
    /// Both flags come from _totalPreparedAnswerCount. With a count of 0, HasNoPreparedAnswers is
    /// true and HasPreparedAnswers is false.
    /// </summary>
    public bool HasPreparedAnswers => _totalPreparedAnswerCount > 0;

    public bool HasNoPreparedAnswers => _totalPreparedAnswerCount == 0;

    public bool PreparedEnabled
    {
        get => _preparedEnabled;
        set => SetProperty(ref _preparedEnabled, value);
    }

    /// <summary>
    /// A change starts RefreshPreparedAnswersAsync and discards the task. The setter therefore
    /// returns before the list reloads, and each change starts its own refresh.
    /// </summary>
    public bool PreparedAllProfiles
    {
        get => _preparedAllProfiles;
        set
        {
            if (SetProperty(ref _preparedAllProfiles, value))
            {
                _ = RefreshPreparedAnswersAsync();
            }
        }
    }

    /// <summary>
    /// Like the profile filter, each change to the search text starts a refresh that is not
    /// awaited, so typing starts one refresh per changed value.
    /// </summary>
    public string PreparedSearchText
    {
        get => _preparedSearchText;
        set
        {
            if (SetProperty(ref _preparedSearchText, value))
            {
                _ = RefreshPreparedAnswersAsync();
            }
        }
    }

    public string PreparedStatus
    {
        get => _preparedStatus;
        private set => SetProperty(ref _preparedStatus, value);
    }

    public string PreparedTestQuestion
    {
        get => _preparedTestQuestion;
        set => SetProperty(ref _preparedTestQuestion, value);
    }

    public string PreparedTestResult
    {
        get => _preparedTestResult;
        private set => SetProperty(ref _preparedTestResult, value);
    }

    /// <summary>
    /// This toggle is persisted on change and has no other side effect here.
    /// </summary>
    public bool MeaningBasedPreparedAnswerMatchingEnabled
    {
        get => _meaningBasedPreparedAnswerMatchingEnabled;
        set
        {
            if (SetProperty(ref _meaningBasedPreparedAnswerMatchingEnabled, value))
            {
                SaveRuntimeConfiguration();
            }
        }
    }

    /// <summary>
    /// As with the speech key, typing the OpenAI key stores only the text, with no save or provider
    /// update.
    /// </summary>
    public string OpenAiApiKey
    {
        get => _openAiApiKey;
        set => SetProperty(ref _openAiApiKey, value);
    }

    /// <summary>
    /// An environment override takes precedence over a stored "openai" credential. The status and
    /// display below treat either source as configured and never show the key itself.
    /// </summary>
    public string OpenAiCredentialState =>
        HasEnvironmentOpenAiOverride
            ? "Configured by environment"
            : _runtimeConfigurationStore.HasCredential("openai")
                ? "Configured"
                : "Not configured";

    public string OpenAiAssistantStatus =>
        HasEnvironmentOpenAiOverride || _runtimeConfigurationStore.HasCredential("openai")
            ? "Connected"
            : "Not configured";

    public string OpenAiKeyDisplay =>
        HasEnvironmentOpenAiOverride || _runtimeConfigurationStore.HasCredential("openai")
            ? "********"
            : "No API key saved.";

    public string OpenAiResponseMode => "Optimized for interview responses";

    /// <summary>
    /// A change saves the configuration first and then reconfigures the OpenAI providers. The
    /// question analysis model follows the same order.
    /// </summary>
    public string OpenAiModel
    {
        get => _openAiModel;
        set
        {
            if (SetProperty(ref _openAiModel, value))
            {
                SaveRuntimeConfiguration();
                ConfigureOpenAiProviders();
            }
        }
    }

    public string QuestionAnalysisModel
    {
        get => _questionAnalysisModel;
        set
        {
            if (SetProperty(ref _questionAnalysisModel, value))
            {
                SaveRuntimeConfiguration();
                ConfigureOpenAiProviders();
            }
        }
    }

    public string OpenAiStatus
    {
        get => _openAiStatus;
        private set => SetProperty(ref _openAiStatus, value);
    }

    /// <summary>
    /// Choosing "Job Description Text" forces the scope to the selected interview profile, and
    /// CanSelectContextImportScope then turns false. The notification is raised on every
    /// assignment, even an unchanged one.
    /// </summary>
    public string SelectedContextImportSource
    {
        get => _selectedContextImportSource;
        set
        {
            if (SetProperty(ref _selectedContextImportSource, value)
                && value == "Job Description Text")
            {
                SelectedContextImportScope = "Selected interview profile";
            }

            OnPropertyChanged(nameof(CanSelectContextImportScope));
        }
    }

    public string SelectedContextImportScope
    {
        get => _selectedContextImportScope;
        set => SetProperty(ref _selectedContextImportScope, value);
    }

    public bool CanSelectContextImportScope => SelectedContextImportSource != "Job Description Text";

    public string ContextImportText
    {
        get => _contextImportText;
        set => SetProperty(ref _contextImportText, value);
    }

    public string ContextImportStatus
    {
        get => _contextImportStatus;
        private set => SetProperty(ref _contextImportStatus, value);
    }

    /// <summary>
    /// Shows only the file name part of the stored path, or a placeholder when no path is set.
    /// </summary>
    public string SelectedResumeFileName => string.IsNullOrWhiteSpace(_selectedResumeFilePath)
        ? "No resume file selected."
        : Path.GetFileName(_selectedResumeFilePath);

    public bool IsGuidedOnboardingActive
    {
        get => _isGuidedOnboardingActive;
        private set => SetProperty(ref _isGuidedOnboardingActive, value);
    }

    public string OnboardingQuestion
    {
        get => _onboardingQuestion;
        private set => SetProperty(ref _onboardingQuestion, value);
    }

    public string OnboardingTopic
    {
        get => _onboardingTopic;
        private set => SetProperty(ref _onboardingTopic, value);
    }

    public string OnboardingProgress
    {
        get => _onboardingProgress;
        private set => SetProperty(ref _onboardingProgress, value);
    }

    /// <summary>
    /// The edited answer is forwarded to _guidedOnboarding only while onboarding is active.
    /// Otherwise the value is only stored in the field.
    /// </summary>
    public string OnboardingCapturedAnswer
    {
        get => _onboardingCapturedAnswer;
        set
        {
            if (SetProperty(ref _onboardingCapturedAnswer, value) && IsGuidedOnboardingActive)
            {
                _guidedOnboarding.UpdateEditableAnswer(value);
            }
        }
    }

    public string OnboardingLivePartial
    {
        get => _onboardingLivePartial;
        private set => SetProperty(ref _onboardingLivePartial, value);
    }

    public string OnboardingStatus
    {
        get => _onboardingStatus;
        private set => SetProperty(ref _onboardingStatus, value);
    }

    /// <summary>
    /// _initialized is set only after every step has finished. A call that throws partway leaves it
    /// unset, so the next call runs the whole sequence again.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        LoadRuntimeConfiguration();
        await _dataStore.InitializeAsync();
        var profiles = await _dataStore.ListProfilesAsync();
        // The profile list is cleared before refilling, so a rerun after a failure does not
        // duplicate entries.
        Profiles.Clear();
        foreach (var profile in profiles)
        {
            Profiles.Add(profile);
        }

        // A blank stored id leaves no profile selected. A stored id that matches no loaded profile
        // also leaves nothing selected, and the configuration is saved from that state.
        var storedProfileId = _runtimeConfigurationStore.Load().LastSelectedInterviewProfileId;
        SelectedProfile = string.IsNullOrWhiteSpace(storedProfileId)
            ? null
            : Profiles.FirstOrDefault(profile => profile.Id == storedProfileId);
        if (!string.IsNullOrWhiteSpace(storedProfileId) && SelectedProfile is null)
        {
            SaveRuntimeConfiguration();
        }

        // The management selection starts out as the active profile. The context, prepared-answer
        // and device refreshes then run one after another, once the profile is set.
        SelectedProfileForManagement = SelectedProfile;
        await RefreshPersonalContextAsync();
        await RefreshPreparedAnswersAsync();
        await RefreshAudioDevicesAsync();
        _initialized = true;
    }

    /// <summary>
    /// The mode is assigned only when it differs. _lastLifecycleTask is awaited either way, so the
    /// caller waits for whatever task that field holds.
    /// </summary>
    public async Task SetSimulationModeAsync(string mode)
    {
        if (SelectedSimulationMode != mode)
        {
            SelectedSimulationMode = mode;
        }

        await _lastLifecycleTask;
    }

    public Task ResetSimulationAsync()
    {
        return ResetSimulationAndAudioAsync();
    }

    /// <summary>
    /// Lists both device kinds and resolves each system default, then rebuilds the lists and
    /// selections, updates the status and display text, and applies the current capture snapshots.
    /// Any exception is caught and reported through the status and diagnostics instead of being
    /// thrown.
    /// </summary>
    public async Task RefreshAudioDevicesAsync()
    {
        try
        {
            var meetingDevices = await _audioDeviceService.ListDevicesAsync(AudioSourceKind.RemoteMeetingAudio);
            var microphoneDevices = await _audioDeviceService.ListDevicesAsync(AudioSourceKind.LocalMicrophone);
            var defaultMeetingDevice = await _audioDeviceService.ResolveDefaultDeviceAsync(AudioSourceKind.RemoteMeetingAudio);
            var defaultMicrophoneDevice = await _audioDeviceService.ResolveDefaultDeviceAsync(AudioSourceKind.LocalMicrophone);
            // These flags and names feed the display properties. A missing default stores an empty
            // name, which the displays replace with their fallback text.
            _hasDefaultMeetingAudioDevice = defaultMeetingDevice is not null;
            _hasDefaultMicrophoneDevice = defaultMicrophoneDevice is not null;
            _resolvedDefaultMeetingAudioDisplay = defaultMeetingDevice?.DisplayName ?? string.Empty;
            _resolvedDefaultMicrophoneDisplay = defaultMicrophoneDevice?.DisplayName ?? string.Empty;

            // The current in-memory selection takes precedence over the stored endpoint id and
            // system-default flag; the stored values are used only when nothing is selected yet,
            // such as on first load. All are read here, once, because replacing the lists below
            // clears the bound selections and their setters save over the stored values.
            var storedConfiguration = _runtimeConfigurationStore.Load();
            var preferredMeetingId = SelectedMeetingAudioDevice?.Id ?? storedConfiguration.MeetingAudioEndpointId;
            var preferredMicrophoneId = SelectedMicrophoneDevice?.Id ?? storedConfiguration.MicrophoneEndpointId;
            var meetingUsesSystemDefault = SelectedMeetingAudioDevice?.IsSystemDefaultOption ?? storedConfiguration.MeetingAudioUsesSystemDefault;
            var microphoneUsesSystemDefault = SelectedMicrophoneDevice?.IsSystemDefaultOption ?? storedConfiguration.MicrophoneUsesSystemDefault;
            var previousMeetingSelection = SelectedMeetingAudioDevice;
            var previousMicrophoneSelection = SelectedMicrophoneDevice;

            ReplaceDevices(MeetingAudioDevices, WithResolvedDefaultDisplay(meetingDevices, defaultMeetingDevice));
            ReplaceDevices(MicrophoneDevices, WithResolvedDefaultDisplay(microphoneDevices, defaultMicrophoneDevice));

            // During a live session the earlier device instances are reassigned as they were, even
            // if they no longer appear in the new lists, and no explicit save follows.
            if (IsLiveSessionMode)
            {
                SelectedMeetingAudioDevice = previousMeetingSelection;
                SelectedMicrophoneDevice = previousMicrophoneSelection;
            }
            else
            {
                // Outside a live session the selection is rebuilt from the fresh list using the
                // preferred id and system-default flag taken above, then saved so the configuration
                // matches what was resolved.
                SelectedMeetingAudioDevice = RestoreSelectedDevice(
                    MeetingAudioDevices,
                    preferredMeetingId,
                    meetingUsesSystemDefault);
                SelectedMicrophoneDevice = RestoreSelectedDevice(
                    MicrophoneDevices,
                    preferredMicrophoneId,
                    microphoneUsesSystemDefault);
                SaveRuntimeConfiguration();
            }

            // The display names are notified explicitly because they depend on the
            // resolved-default fields set above, not only on the selections.
            AudioDeviceStatus = BuildAudioRefreshStatus(defaultMeetingDevice, defaultMicrophoneDevice);
            OnPropertyChanged(nameof(SelectedMeetingAudioDeviceDisplay));
            OnPropertyChanged(nameof(SelectedMicrophoneDeviceDisplay));
            ApplyAudioSnapshot(_audioCaptureService.GetSnapshot(AudioSourceKind.RemoteMeetingAudio));
            ApplyAudioSnapshot(_audioCaptureService.GetSnapshot(AudioSourceKind.LocalMicrophone));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Refreshing audio devices failed.");
            AudioDeviceStatus = $"Refreshing audio devices failed: {ex.Message}";
            MeetingAudioDiagnostics = $"Enumeration failed: {ex.Message}";
            MicrophoneAudioDiagnostics = $"Enumeration failed: {ex.Message}";
            _resolvedDefaultMeetingAudioDisplay = string.Empty;
            _resolvedDefaultMicrophoneDisplay = string.Empty;
            OnPropertyChanged(nameof(SelectedMeetingAudioDeviceDisplay));
            OnPropertyChanged(nameof(SelectedMicrophoneDeviceDisplay));
        }
    }

    /// <summary>
    /// Each source is started separately, meeting audio first and then the microphone. A missing
    /// selection adds a failure message instead of stopping the other source, and all messages are
    /// joined with spaces into one status.
    /// </summary>
    public async Task StartAudioAsync()
    {
        await EnsureAudioDevicesAsync();
        var startMessages = new List<string>();

        if (SelectedMeetingAudioDevice is not null)
        {
            startMessages.Add(await StartSelectedAudioAsync(AudioSourceKind.RemoteMeetingAudio, SelectedMeetingAudioDevice));
        }
        else
        {
            startMessages.Add("Meeting Audio failed: no output device is selected.");
        }

        if (SelectedMicrophoneDevice is not null)
        {
            startMessages.Add(await StartSelectedAudioAsync(AudioSourceKind.LocalMicrophone, SelectedMicrophoneDevice));
        }
        else
        {
            startMessages.Add("Microphone failed: no microphone device is selected.");
        }

        AudioDeviceStatus = string.Join(" ", startMessages);
    }

    /// <summary>
    /// Stops every capture. Levels and statuses are not refreshed here.
    /// </summary>
    public async Task StopAudioAsync()
    {
        await _audioCaptureService.StopAllAsync();
    }

    /// <summary>
    /// InitializeAsync returns at once after a successful first run. Meeting mode is started only
    /// when no engine exists yet. The microphone options are a copy of the meeting options made
    /// with a record with-expression that changes only SourceKind.
    /// </summary>
    public async Task StartTranscriptionAsync()
    {
        await InitializeAsync();
        if (_engine is null)
        {
            await StartMeetingModeAsync();
        }

        var options = CreateSpeechOptions(AudioSourceKind.RemoteMeetingAudio);
        var messages = new List<string>();
        messages.Add(await StartSelectedTranscriptionAsync(AudioSourceKind.RemoteMeetingAudio, options));
        messages.Add(await StartSelectedTranscriptionAsync(
            AudioSourceKind.LocalMicrophone,
            options with { SourceKind = AudioSourceKind.LocalMicrophone }));
        SpeechToTextStatus = string.Join(" ", messages);
    }

    /// <summary>
    /// Both transcription snapshots are applied after stopping, so each source's status reflects
    /// the stopped state before the overall message is set.
    /// </summary>
    public async Task StopTranscriptionAsync()
    {
        await _audioTranscriptionService.StopAllAsync();
        ApplyTranscriptionSnapshot(_audioTranscriptionService.GetSnapshot(AudioSourceKind.RemoteMeetingAudio));
        ApplyTranscriptionSnapshot(_audioTranscriptionService.GetSnapshot(AudioSourceKind.LocalMicrophone));
        SpeechToTextStatus = "Speech-to-text stopped.";
    }
}
