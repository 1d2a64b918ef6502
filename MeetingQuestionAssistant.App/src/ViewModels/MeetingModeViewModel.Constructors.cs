/*
 * Sets up the starting state and wiring of the meeting-mode view model. Field initializers give
 * the bound status texts, selections and session window settings their first values. Get-only
 * collections hold the choice lists and the data lists the view binds to. Three constructors form
 * a chain: the two longer ones end in the ten-parameter one, which stores the services, creates
 * the commands and subscribes to audio, transcription and recovery events. The longest
 * constructor, chosen for dependency-injection activation, then sets the optional providers that
 * the shorter paths leave null.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Threading;
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Simulation;
using MeetingQuestionAssistant.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    /// <summary>
    /// Created with an initial and maximum count of 1, so at most one caller holds it at a time and
    /// it acts as a mutex that can be awaited. Each successful wait must be matched by exactly one
    /// Release. If a release is skipped, later waiters block forever; an extra release throws
    /// SemaphoreFullException because the maximum is 1.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Monitor lock object, kept apart from the semaphore. C# does not allow an await inside a lock
    /// statement, so this object suits only short synchronous sections.
    /// </summary>
    private readonly object _sessionOperationSync = new();
    /// <summary>
    /// Starts as an already completed task. Code that awaits the previous lifecycle operation
    /// before any has run therefore continues at once, rather than awaiting a null task and getting
    /// a NullReferenceException.
    /// </summary>
    private Task _lastLifecycleTask = Task.CompletedTask;

    /// <summary>
    /// Equals the first entry of SimulationModes. A string selection only matches an identical list
    /// item, so renaming the entry or this default alone leaves the selection unmatched.
    /// </summary>
    private string _selectedSimulationMode = "Live";
    /// <summary>
    /// Equals the first entry of NavigationAreas, so the view opens on the meeting area.
    /// </summary>
    private string _selectedNavigationArea = "Meeting";
    private string _status = "Select a profile and start Meeting Mode.";
    private string _profileStatus = "Profile: not started";
    private string _remoteStatus = "Remote audio: simulation ready";
    private string _microphoneStatus = "Microphone context: simulation ready";
    private string _nextStatus = string.Empty;
    private string _questionText = "No detected question yet.";
    private string _metadata = string.Empty;
    private string _answerText = string.Empty;
    private string _diagnosticsText = string.Empty;
    private string _updateCheckDiagnostics = "Check state: Not started";
    private string _estimatedSpeakingTime = "Estimated speaking time: 0 seconds";
    private string _resolvedDefaultMeetingAudioDisplay = string.Empty;
    private string _resolvedDefaultMicrophoneDisplay = string.Empty;
    private string _audioDeviceStatus = "Audio devices not refreshed.";
    private string _meetingAudioCaptureStatus = "Stopped";
    private string _microphoneCaptureStatus = "Stopped";
    private string _meetingAudioDiagnostics = string.Empty;
    private string _microphoneAudioDiagnostics = string.Empty;
    /// <summary>
    /// Holds one recovery snapshot per AudioSourceKind and starts empty. Indexing it with a kind
    /// that has no entry yet throws KeyNotFoundException, so reads need TryGetValue or ContainsKey.
    /// </summary>
    private readonly Dictionary<AudioSourceKind, LiveAudioRecoverySnapshot> _audioRecoverySnapshots = new();
    private string _speechKey = string.Empty;
    private string _loadedSpeechKey = string.Empty;
    private string _speechRegion = string.Empty;
    private string _speechEndpoint = string.Empty;
    private string _speechLanguage = "en-US";
    private string _speechToTextStatus = "Speech-to-text stopped.";
    private string _meetingTranscriptionStatus = "Stopped";
    private string _microphoneTranscriptionStatus = "Stopped";
    private string _meetingTranscriptionDiagnostics = string.Empty;
    private string _microphoneTranscriptionDiagnostics = string.Empty;
    /// <summary>
    /// Both manual-event defaults are exact entries of ManualSources and ManualEventTypes: the
    /// first source and the third event type.
    /// </summary>
    private string _manualSource = "REMOTE_AUDIO";
    private string _manualEventType = "FINAL_TRANSCRIPT";
    private string _manualText = string.Empty;
    private string _recentManualEventsText = string.Empty;
    private string _personalContextCategory = "WorkExperience";
    private string _personalContextTitle = string.Empty;
    private string _personalContextContent = string.Empty;
    private string _personalContextTags = string.Empty;
    private string _personalContextSourceKind = "manual";
    private string _personalContextSourceDescription = string.Empty;
    /// <summary>
    /// Equals the first entry of PersonalContextScopes.
    /// </summary>
    private string _selectedPersonalContextScope = "Reusable";
    private string _personalContextStatus = "Personal context not loaded.";
    private string _personalContextTestQuestion = "Tell me about a difficult customer you handled.";
    private string _personalContextRetrievalDiagnostics = string.Empty;
    private string _preparedCanonicalQuestion = string.Empty;
    private string _preparedExactAnswer = string.Empty;
    /// <summary>
    /// Starts empty, which matches the blank first entry of PreparedAnswerCategories, so a new
    /// prepared answer begins with no category chosen.
    /// </summary>
    private string _preparedCategory = string.Empty;
    private string _preparedTags = string.Empty;
    private string _preparedVariationsText = string.Empty;
    /// <summary>
    /// Equals the first entry of PreparedAnswerScopes.
    /// </summary>
    private string _selectedPreparedScope = "All interviews";
    private string _preparedSearchText = string.Empty;
    private string _preparedStatus = "Prepared Q&A not loaded.";
    private string _preparedTestQuestion = string.Empty;
    private string _preparedTestResult = string.Empty;
    private bool _preparedEnabled = true;
    private bool _meaningBasedPreparedAnswerMatchingEnabled = true;
    private string _openAiApiKey = string.Empty;
    private string _loadedOpenAiApiKey = string.Empty;
    /// <summary>
    /// Held apart from the question analysis model, so the two model settings can differ even
    /// though both start with the same name.
    /// </summary>
    private string _openAiModel = "gpt-4.1-mini";
    private string _questionAnalysisModel = "gpt-4.1-mini";
    private string _openAiStatus = "OpenAI answer provider configuration not applied yet.";
    /// <summary>
    /// The import source default equals the first entry of ContextImportSources. The import scope
    /// default on the next line equals the second entry of PersonalContextScopes.
    /// </summary>
    private string _selectedContextImportSource = "Resume Text";
    private string _selectedContextImportScope = "Selected interview profile";
    private string _contextImportText = string.Empty;
    private string _contextImportStatus = "Paste resume or job-description text to create review candidates.";
    private string _selectedResumeFilePath = string.Empty;
    /// <summary>
    /// Readonly, so one onboarding workflow instance serves the whole life of the view model, and
    /// its state carries over between uses.
    /// </summary>
    private readonly GuidedOnboardingWorkflow _guidedOnboarding = new GuidedOnboardingWorkflow();
    private string _onboardingQuestion = "Start guided onboarding to begin.";
    private string _onboardingTopic = string.Empty;
    private string _onboardingProgress = string.Empty;
    private string _onboardingCapturedAnswer = string.Empty;
    private string _onboardingLivePartial = string.Empty;
    private string _onboardingStatus = "Guided onboarding has not started.";
    private string _readinessMessage = string.Empty;
    private string _displayedSessionQuestionId = string.Empty;
    private string _sessionQuestion = "Listening for a question...";
    private string _sessionAnswer = "Your answer will appear here.";
    private string _sessionAnswerSource = string.Empty;
    private string _sessionSpeakingTime = string.Empty;
    /// <summary>
    /// Opacity starts at 0.90, and the answer font size starts at 28. The font size commands step
    /// it by 2: from 28, two increases give 32 and one decrease gives 26.
    /// </summary>
    private double _sessionOpacity = 0.90;
    private double _sessionAnswerFontSize = 28;
    private bool _sessionAlwaysOnTop = true;
    /// <summary>
    /// A field initializer cannot call instance members, so DefaultSessionWindowPreferences is
    /// static and cannot read view model state. It runs before any constructor body.
    /// </summary>
    private SessionWindowPreferences _sessionWindowPreferences = DefaultSessionWindowPreferences();
    private bool _liveSessionPrivacyEnabled = true;
    private string _liveSessionPrivacyStatus = "Privacy pending";
    private string _privacyDiagnostics = "Live Session privacy has not been attempted.";
    private readonly InterviewProfileReadinessEvaluator _profileReadinessEvaluator = new();
    /// <summary>
    /// The profile creation wizard starts at the ChooseSource step.
    /// </summary>
    private InterviewProfileStep _profileCreationStep = InterviewProfileStep.ChooseSource;
    private string _profileCreationStatus = "Create a profile for one specific interview.";
    private string _profileSetupCompletionMessage = string.Empty;
    private string _draftCompany = string.Empty;
    private string _draftRole = string.Empty;
    private string _draftJobDescription = string.Empty;
    private string _draftJobDescriptionFilePath = string.Empty;
    private string _draftResumeFilePath = string.Empty;
    /// <summary>
    /// Both length preferences default to "Standard", the middle entry of AnswerLengthPreferences.
    /// The draft value and the selected-profile value are separate fields, so either can change
    /// without the other.
    /// </summary>
    private string _draftAnswerLengthPreference = "Standard";
    private string _selectedProfileAnswerLengthPreference = "Standard";
    private string _lastProfileExtractionFingerprint = string.Empty;
    private string _profileDeletionStatus = string.Empty;
    private bool _saveMeetingHistory = true;
    /// <summary>
    /// Like the lifecycle task, this starts completed, so the first history write that awaits it
    /// does not wait.
    /// </summary>
    private Task _historyWriteTail = Task.CompletedTask;
    /// <summary>
    /// Keeps the last write time for each string key and starts empty. A key is added only when
    /// something stores a time for it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _historyLastWrite = new();
    private string _historyStatus = string.Empty;

    /// <summary>
    /// These collections are get-only, so each instance is fixed for the life of the view model.
    /// Change their contents with Clear, Add and Remove, so bindings keep seeing the same object.
    /// WPF rejects changes to a bound ObservableCollection made off the thread that owns its view,
    /// so make them through the Dispatcher passed to the constructor.
    /// </summary>
    public ObservableCollection<MeetingProfile> Profiles { get; } = new();
    public ObservableCollection<ProfileSelectionOption> ActiveProfileOptions { get; } = new();
    public ObservableCollection<string> SimulationModes { get; } = new() { "Live", "Manual", "Scenario" };
    /// <summary>
    /// The navigation commands assign literal strings that must equal these entries exactly for the
    /// matching area to be selected.
    /// </summary>
    public ObservableCollection<string> NavigationAreas { get; } = new()
    {
        "Meeting",
        "Interview Profiles",
        "Prepared Q&A",
        "Interview History",
        "Settings"
    };
    public ObservableCollection<string> ManualSources { get; } = new() { "REMOTE_AUDIO", "USER_MICROPHONE" };
    public ObservableCollection<string> ManualEventTypes { get; } = new()
    {
        "SPEECH_STARTED",
        "PARTIAL_TRANSCRIPT",
        "FINAL_TRANSCRIPT",
        "SPEECH_ENDED",
        "TRANSCRIPT_CORRECTED"
    };
    public ObservableCollection<string> History { get; } = new();
    public ObservableCollection<MeetingHistorySession> MeetingHistorySessions { get; } = new();
    public ObservableCollection<MeetingHistoryItem> SelectedMeetingHistoryItems { get; } = new();
    public ObservableCollection<AudioEndpointDevice> MeetingAudioDevices { get; } = new();
    public ObservableCollection<AudioEndpointDevice> MicrophoneDevices { get; } = new();
    public ObservableCollection<PersonalContextEntry> PersonalContextEntries { get; } = new();
    public ObservableCollection<PreparedAnswer> PreparedAnswers { get; } = new();
    public ObservableCollection<string> PreparedAnswerScopes { get; } = new() { "All interviews", "This interview" };
    /// <summary>
    /// The empty first entry stands for "no category" and is the value the prepared-category field
    /// starts with.
    /// </summary>
    public ObservableCollection<string> PreparedAnswerCategories { get; } = new() { "", "Introduction", "Experience", "Behavioral",
        "Technical", "Customer Support", "Troubleshooting", "Leadership",
        "Teamwork", "Motivation", "Company / Role", "Compensation / Logistics",
        "Other" };
    public ObservableCollection<string> ContextImportSources { get; } = new() { "Resume Text", "Job Description Text" };
    public ObservableCollection<string> PersonalContextScopes { get; } = new() { "Reusable", "Selected interview profile" };
    public ObservableCollection<ContextImportCandidateViewModel> ContextImportCandidates { get; } = new();
    public ObservableCollection<ApplicationDiagnosticEvent> ApplicationDiagnostics { get; } = new();
    public ObservableCollection<string> AnswerLengthPreferences { get; } = new()
    {
        "Concise",
        "Standard",
        "Detailed"
    };

    /// <summary>
    /// Does the shared setup for all three constructors. It stores the services, builds the
    /// recovery coordinator, creates every command and subscribes to service events. It sets the
    /// context extraction provider and document text extractor to null. The longer constructors run
    /// their bodies after this one and overwrite those fields when providers are supplied.
    /// </summary>
    public MeetingModeViewModel(
        IMeetingDataStore dataStore,
        IAnswerGenerationProvider answerProvider,
        IAudioDeviceService audioDeviceService,
        IAudioCaptureService audioCaptureService,
        IAudioTranscriptionService audioTranscriptionService,
        IMonotonicClock clock,
        Dispatcher dispatcher,
        ILogger<MeetingModeViewModel> logger,
        Func<Func<TranscriptEvent, CancellationToken, ValueTask>, IScenarioSimulationRunner> scenarioRunnerFactory,
        IRuntimeConfigurationStore? runtimeConfigurationStore = null)
    {
        _dataStore = dataStore;
        _answerProvider = answerProvider;
        _contextExtractionProvider = null;
        _documentTextExtractor = null;
        _audioDeviceService = audioDeviceService;
        _audioCaptureService = audioCaptureService;
        _audioTranscriptionService = audioTranscriptionService;
        // When no store is passed, a VolatileRuntimeConfigurationStore is created, so this field
        // is never null after construction.
        _runtimeConfigurationStore = runtimeConfigurationStore ?? new VolatileRuntimeConfigurationStore();
        _clock = clock;
        _dispatcher = dispatcher;
        _logger = logger;
        _scenarioRunnerFactory = scenarioRunnerFactory;
        // Built only after the three audio fields are assigned, because it receives the fields,
        // not the parameters. Moving this above those assignments would pass null services.
        _liveAudioRecovery = new LiveAudioRecoveryCoordinator(
            _audioDeviceService,
            _audioCaptureService,
            _audioTranscriptionService,
            _logger);
        // The command properties are get-only, so they can be assigned only here. Each command
        // wraps a method of this instance, and the async ones take Task-returning methods.
        StartMeetingModeCommand = new AsyncRelayCommand(StartMeetingModeAsync);
        ResetSimulationCommand = new AsyncRelayCommand(ResetSimulationAsync);
        InjectManualEventCommand = new AsyncRelayCommand(InjectManualEventAsync);
        RefreshAudioDevicesCommand = new AsyncRelayCommand(RefreshAudioDevicesAsync);
        StartAudioCommand = new AsyncRelayCommand(StartAudioAsync);
        StopAudioCommand = new AsyncRelayCommand(StopAudioAsync);
        StartTranscriptionCommand = new AsyncRelayCommand(StartTranscriptionAsync);
        StopTranscriptionCommand = new AsyncRelayCommand(StopTranscriptionAsync);
        ClearManualTextCommand = new RelayCommand(() => ManualText = string.Empty);
        NewPersonalContextCommand = new RelayCommand(ClearPersonalContextEditor);
        SavePersonalContextCommand = new AsyncRelayCommand(SavePersonalContextAsync);
        DeletePersonalContextCommand = new AsyncRelayCommand(DeletePersonalContextAsync);
        RefreshPersonalContextCommand = new AsyncRelayCommand(RefreshPersonalContextAsync);
        TestPersonalContextRetrievalCommand = new AsyncRelayCommand(TestPersonalContextRetrievalAsync);
        NewPreparedAnswerCommand = new RelayCommand(ClearPreparedAnswerEditor);
        SavePreparedAnswerCommand = new AsyncRelayCommand(SavePreparedAnswerAsync);
        DeletePreparedAnswerCommand = new AsyncRelayCommand(DeletePreparedAnswerAsync);
        RefreshPreparedAnswersCommand = new AsyncRelayCommand(RefreshPreparedAnswersAsync);
        TestPreparedQuestionCommand = new AsyncRelayCommand(RunPreparedAnswerTestAsync);
        ExtractContextCandidatesCommand = new AsyncRelayCommand(ExtractContextCandidatesAsync);
        SelectResumeFileCommand = new RelayCommand(SelectResumeFile);
        ImportResumeFileCommand = new AsyncRelayCommand(ImportResumeFileAsync);
        ApproveSelectedContextCandidatesCommand = new AsyncRelayCommand(ApproveSelectedContextCandidatesAsync);
        RejectSelectedContextCandidatesCommand = new RelayCommand(RejectSelectedContextCandidates);
        StartGuidedOnboardingCommand = new AsyncRelayCommand(StartGuidedOnboardingAsync);
        OnboardingBackCommand = new RelayCommand(OnboardingBack);
        OnboardingSkipCommand = new AsyncRelayCommand(OnboardingSkipAsync);
        OnboardingNextCommand = new AsyncRelayCommand(OnboardingNextAsync);
        OnboardingCancelCommand = new AsyncRelayCommand(CancelGuidedOnboardingAsync);
        EndSessionCommand = new AsyncRelayCommand(EndSessionAsync);
        PreviousAnswerCommand = new RelayCommand(ShowPreviousAnswer);
        ReturnToLiveCommand = new RelayCommand(ReturnToLive);
        // These change the font size by 2 per press, with no bounds applied here.
        DecreaseAnswerTextSizeCommand = new RelayCommand(() => SessionAnswerFontSize -= 2);
        IncreaseAnswerTextSizeCommand = new RelayCommand(() => SessionAnswerFontSize += 2);
        ResetSessionWindowLayoutCommand = new RelayCommand(ResetSessionWindowLayout);
        SaveSpeechCredentialCommand = new RelayCommand(SaveSpeechCredential);
        RemoveSpeechCredentialCommand = new RelayCommand(RemoveSpeechCredential);
        SaveOpenAiCredentialCommand = new RelayCommand(SaveOpenAiCredential);
        RemoveOpenAiCredentialCommand = new RelayCommand(RemoveOpenAiCredential);
        StartProfileCreationCommand = new RelayCommand(StartProfileCreation);
        // The strings assigned here must match the NavigationAreas entries, or the selected area
        // has no matching list item.
        OpenInterviewProfilesCommand = new RelayCommand(() => SelectedNavigationArea = "Interview Profiles");
        OpenPersonalContextCommand = new RelayCommand(() => SelectedNavigationArea = "Personal Context");
        OpenImportsCommand = new RelayCommand(OpenImports);
        OpenSelectedProfileImportsCommand = new RelayCommand(OpenSelectedProfileImports);
        ReturnToImportOriginProfileCommand = new RelayCommand(ReturnToImportOriginProfile);
        OpenPreparedAnswersCommand = new RelayCommand(() => SelectedNavigationArea = "Prepared Q&A");
        ProfileCreationBackCommand = new RelayCommand(ProfileCreationBack);
        ProfileCreationNextCommand = new AsyncRelayCommand(ProfileCreationNextAsync);
        CancelProfileCreationCommand = new RelayCommand(CancelProfileCreation);
        SelectSubmittedResumeCommand = new RelayCommand(SelectSubmittedResume);
        SelectJobDescriptionCommand = new AsyncRelayCommand(SelectJobDescriptionAsync);
        ApproveProfileCandidatesCommand = new RelayCommand(ApproveProfileCandidates);
        RejectProfileCandidatesCommand = new RelayCommand(RejectProfileCandidates);
        RequestProfileDeletionCommand = new RelayCommand(RequestProfileDeletion);
        // Its predicate allows execution only while the deletion confirmation is shown and no
        // deletion is in progress, so a second delete cannot start while the first is still
        // running. The view only sees a new result when the command raises CanExecuteChanged after
        // either condition changes.
        ConfirmProfileDeletionCommand = new AsyncRelayCommand(DeleteSelectedProfileAsync,
            () => IsProfileDeletionConfirmationVisible && !_isDeletingProfile);
        CancelProfileDeletionCommand = new RelayCommand(CancelProfileDeletion);
        RefreshMeetingHistoryCommand = new AsyncRelayCommand(RefreshMeetingHistoryAsync);
        DeleteSelectedMeetingHistoryCommand = new AsyncRelayCommand(DeleteSelectedMeetingHistoryAsync);
        DeleteAllMeetingHistoryCommand = new AsyncRelayCommand(DeleteAllMeetingHistoryAsync);
        ConfirmMeetingHistoryDeletionCommand = new AsyncRelayCommand(ConfirmMeetingHistoryDeletionAsync);
        // Subscriptions come last, after every field and command is set, so a handler that fires
        // as soon as it is attached finds the state it uses. The services hold references to this
        // view model through these handlers for as long as they stay attached.
        _audioCaptureService.CaptureChanged += OnAudioCaptureChanged;
        _audioDeviceService.DevicesChanged += OnAudioDevicesChanged;
        _audioTranscriptionService.TranscriptionChanged += OnAudioTranscriptionChanged;
        _audioTranscriptionService.TranscriptReceived += OnSpeechToTextTranscriptReceived;
        _liveAudioRecovery.RecoveryChanged += OnLiveAudioRecoveryChanged;
    }

    /// <summary>
    /// Forwards to the full constructor, passing null for the document text extractor, question
    /// analysis provider and prepared-answer semantic matcher. Only the context extraction provider
    /// is taken from the caller.
    /// </summary>
    public MeetingModeViewModel(
        IMeetingDataStore dataStore,
        IAnswerGenerationProvider answerProvider,
        IContextCandidateExtractionProvider? contextExtractionProvider,
        IAudioDeviceService audioDeviceService,
        IAudioCaptureService audioCaptureService,
        IAudioTranscriptionService audioTranscriptionService,
        IMonotonicClock clock,
        Dispatcher dispatcher,
        ILogger<MeetingModeViewModel> logger,
        Func<Func<TranscriptEvent, CancellationToken, ValueTask>, IScenarioSimulationRunner> scenarioRunnerFactory,
        IRuntimeConfigurationStore? runtimeConfigurationStore = null)
        : this(
            dataStore,
            answerProvider,
            contextExtractionProvider,
            documentTextExtractor: null,
            questionAnalysisProvider: null,
            preparedAnswerSemanticMatcher: null,
            audioDeviceService,
            audioCaptureService,
            audioTranscriptionService,
            clock,
            dispatcher,
            logger,
            scenarioRunnerFactory,
            runtimeConfigurationStore)
    {
    }

    /// <summary>
    /// ActivatorUtilitiesConstructor makes ActivatorUtilities, used by dependency-injection
    /// activation, choose this constructor when several could be satisfied. It chains to the
    /// ten-parameter constructor for the common setup, then stores the four optional providers, any
    /// of which may be null.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public MeetingModeViewModel(
        IMeetingDataStore dataStore,
        IAnswerGenerationProvider answerProvider,
        IContextCandidateExtractionProvider? contextExtractionProvider,
        ILocalDocumentTextExtractor? documentTextExtractor,
        IQuestionAnalysisProvider? questionAnalysisProvider,
        IPreparedAnswerSemanticMatcher? preparedAnswerSemanticMatcher,
        IAudioDeviceService audioDeviceService,
        IAudioCaptureService audioCaptureService,
        IAudioTranscriptionService audioTranscriptionService,
        IMonotonicClock clock,
        Dispatcher dispatcher,
        ILogger<MeetingModeViewModel> logger,
        Func<Func<TranscriptEvent, CancellationToken, ValueTask>, IScenarioSimulationRunner> scenarioRunnerFactory,
        IRuntimeConfigurationStore? runtimeConfigurationStore = null)
        : this(
            dataStore,
            answerProvider,
            audioDeviceService,
            audioCaptureService,
            audioTranscriptionService,
            clock,
            dispatcher,
            logger,
            scenarioRunnerFactory,
            runtimeConfigurationStore)
    {
        // This body runs after the chained constructor, so these assignments replace the nulls it
        // set for the extraction provider and document extractor.
        _contextExtractionProvider = contextExtractionProvider;
        _documentTextExtractor = documentTextExtractor;
        _questionAnalysisProvider = questionAnalysisProvider;
        _preparedAnswerSemanticMatcher = preparedAnswerSemanticMatcher;
    }

    /// <summary>
    /// Each command property is assigned once in the ten-parameter constructor and never replaced,
    /// so bindings made after construction keep their command.
    /// </summary>
    public AsyncRelayCommand StartMeetingModeCommand { get; }
    public AsyncRelayCommand ResetSimulationCommand { get; }
    public AsyncRelayCommand InjectManualEventCommand { get; }
    public AsyncRelayCommand RefreshAudioDevicesCommand { get; }
    public AsyncRelayCommand StartAudioCommand { get; }
    public AsyncRelayCommand StopAudioCommand { get; }
    public AsyncRelayCommand StartTranscriptionCommand { get; }
    public AsyncRelayCommand StopTranscriptionCommand { get; }
    public RelayCommand ClearManualTextCommand { get; }
    public RelayCommand NewPersonalContextCommand { get; }
    public AsyncRelayCommand SavePersonalContextCommand { get; }
    public AsyncRelayCommand DeletePersonalContextCommand { get; }
    public AsyncRelayCommand RefreshPersonalContextCommand { get; }
    public AsyncRelayCommand TestPersonalContextRetrievalCommand { get; }
    public RelayCommand NewPreparedAnswerCommand { get; }
    public AsyncRelayCommand SavePreparedAnswerCommand { get; }
    public AsyncRelayCommand DeletePreparedAnswerCommand { get; }
    public AsyncRelayCommand RefreshPreparedAnswersCommand { get; }
    public AsyncRelayCommand TestPreparedQuestionCommand { get; }
    public RelayCommand OpenInterviewProfilesCommand { get; }
    public RelayCommand OpenPersonalContextCommand { get; }
    public RelayCommand OpenImportsCommand { get; }
    public RelayCommand OpenSelectedProfileImportsCommand { get; }
    public RelayCommand ReturnToImportOriginProfileCommand { get; }
    public RelayCommand OpenPreparedAnswersCommand { get; }
    public AsyncRelayCommand ExtractContextCandidatesCommand { get; }
    public RelayCommand SelectResumeFileCommand { get; }
    public AsyncRelayCommand ImportResumeFileCommand { get; }
    public AsyncRelayCommand ApproveSelectedContextCandidatesCommand { get; }
    public RelayCommand RejectSelectedContextCandidatesCommand { get; }
    public AsyncRelayCommand StartGuidedOnboardingCommand { get; }
    public RelayCommand OnboardingBackCommand { get; }
    public AsyncRelayCommand OnboardingSkipCommand { get; }
    public AsyncRelayCommand OnboardingNextCommand { get; }
    public AsyncRelayCommand OnboardingCancelCommand { get; }
    public AsyncRelayCommand EndSessionCommand { get; }
    public RelayCommand PreviousAnswerCommand { get; }
    public RelayCommand ReturnToLiveCommand { get; }
    public RelayCommand DecreaseAnswerTextSizeCommand { get; }
    public RelayCommand IncreaseAnswerTextSizeCommand { get; }
    public RelayCommand ResetSessionWindowLayoutCommand { get; }
    public RelayCommand SaveSpeechCredentialCommand { get; }
    public RelayCommand RemoveSpeechCredentialCommand { get; }
    public RelayCommand SaveOpenAiCredentialCommand { get; }
    public RelayCommand RemoveOpenAiCredentialCommand { get; }
    public RelayCommand StartProfileCreationCommand { get; }
    public RelayCommand ProfileCreationBackCommand { get; }
    public AsyncRelayCommand ProfileCreationNextCommand { get; }
    public RelayCommand CancelProfileCreationCommand { get; }
    public RelayCommand SelectSubmittedResumeCommand { get; }
    public AsyncRelayCommand SelectJobDescriptionCommand { get; }
    public RelayCommand ApproveProfileCandidatesCommand { get; }
    public RelayCommand RejectProfileCandidatesCommand { get; }
    public RelayCommand RequestProfileDeletionCommand { get; }
    /// <summary>
    /// This is the only command in this set built with a can-execute predicate; every other command
    /// here can run whenever invoked.
    /// </summary>
    public AsyncRelayCommand ConfirmProfileDeletionCommand { get; }
    public RelayCommand CancelProfileDeletionCommand { get; }
    public AsyncRelayCommand RefreshMeetingHistoryCommand { get; }
    public AsyncRelayCommand DeleteSelectedMeetingHistoryCommand { get; }
    public AsyncRelayCommand DeleteAllMeetingHistoryCommand { get; }
}
