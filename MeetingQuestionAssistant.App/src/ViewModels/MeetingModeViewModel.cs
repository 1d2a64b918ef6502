/*
 * Presents meeting mode to a WPF view as an ObservableObject. It keeps the app's services and the
 * state for sessions, profiles, prepared answers, audio devices, privacy, onboarding and meeting
 * history. Three convenience constructors let callers leave out the audio services, the
 * transcription service, the scenario runner factory or the runtime configuration store. Each of
 * them forwards to the ten-argument constructor, passing Null service implementations for the
 * audio pieces it does not receive. A Dispatcher is taken at construction, so the instance is tied
 * to a specific UI thread.
 */
using System.Windows.Threading;
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Audio;
using MeetingQuestionAssistant.Core.Engine;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Simulation;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    private readonly IMeetingDataStore _dataStore;
    private readonly IAnswerGenerationProvider _answerProvider;
    /// <summary>
    /// This field and the next are not readonly, unlike the other injected dependencies, so this
    /// class can replace these two providers after construction.
    /// </summary>
    private IQuestionAnalysisProvider _questionAnalysisProvider;
    private IPreparedAnswerSemanticMatcher _preparedAnswerSemanticMatcher;
    private readonly IContextCandidateExtractionProvider _contextExtractionProvider;
    private readonly ILocalDocumentTextExtractor _documentTextExtractor;
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly IAudioCaptureService _audioCaptureService;
    private readonly IAudioTranscriptionService _audioTranscriptionService;
    private readonly IRuntimeConfigurationStore _runtimeConfigurationStore;
    private readonly IMonotonicClock _clock;
    private readonly Dispatcher _dispatcher;
    private readonly ILogger<MeetingModeViewModel> _logger;
    private readonly LiveAudioRecoveryCoordinator _liveAudioRecovery;
    /// <summary>
    /// Each call takes a callback that accepts a TranscriptEvent with a CancellationToken and
    /// returns a runner for it. The callback is passed in rather than bound here, so the runner
    /// hands events to whatever consumer the caller supplies.
    /// </summary>
    private readonly Func<Func<TranscriptEvent, CancellationToken, ValueTask>, IScenarioSimulationRunner> _scenarioRunnerFactory;
    private Task _sessionStartOperation;
    private Task _sessionEndOperation;
    /// <summary>
    /// Nullable, unlike the task fields above it, so a missing source is a valid state for session
    /// start cancellation.
    /// </summary>
    private CancellationTokenSource? _sessionStartCancellation;
    private long _sessionGeneration;
    private MeetingSessionEngine _engine;
    private IScenarioSimulationRunner _scenarioRunner;
    private ManualSimulationTranscriptProvider _manualProvider;
    private bool _initialized;
    private bool _isLoadingRuntimeConfiguration;
    private bool _shutdownRequested;
    private int _modeRequestVersion;
    private Task _lastLifecycleFaultObserver;
    private MeetingProfile _selectedProfile;
    private ProfileSelectionOption _selectedActiveProfileOption;
    private bool _isRefreshingProfileSelector;
    private int _eligiblePreparedAnswerCount;
    private MeetingProfile _selectedProfileForManagement;
    private bool _isManualMode;
    private AudioEndpointDevice _selectedMeetingAudioDevice;
    private AudioEndpointDevice _selectedMicrophoneDevice;
    private bool _hasDefaultMeetingAudioDevice;
    private bool _hasDefaultMicrophoneDevice;
    private double _meetingAudioLevel;
    private double _microphoneAudioLevel;
    private PersonalContextEntry _selectedPersonalContextEntry;
    private PreparedAnswer _selectedPreparedAnswer;
    private int _totalPreparedAnswerCount;
    private bool _preparedAllProfiles;
    private string? _importOriginProfileId;
    private bool _isGuidedOnboardingActive;
    private bool _isLiveSessionMode;
    private MeetingSnapshot? _latestMeetingSnapshot;
    private bool _liveUpdateAvailable;
    private bool _showDeveloperDiagnostics;
    private int _privacyApplicationCount;
    private InterviewProfileDraft _profileDraft;
    private bool _isCreatingProfile;
    private CancellationTokenSource? _profileExtractionCancellation;
    private int _profileExtractionVersion;
    private bool _isProfileDeletionConfirmationVisible;
    private bool _isDeletingProfile;
    private string? _activeHistorySessionId;
    private DateTimeOffset _activeHistoryStartedAtUtc;
    private bool _historySessionFinalized;
    private MeetingHistorySession? _selectedHistorySession;
    private bool _historyDeleteConfirmationVisible;
    private bool _deleteAllHistoryConfirmationVisible;
    /// <summary>
    /// Public bounds for the session window's opacity (0.72 to 1) and answer font size (18 to 44
    /// points), so other classes can read them. In each pair the minimum is below the maximum.
    /// </summary>
    public const double MinimumSessionOpacity = 0.72d;
    public const double MaximumSessionOpacity = 1d;
    public const double MinimumSessionAnswerFontSize = 18d;
    public const double MaximumSessionAnswerFontSize = 44d;

    /// <summary>
    /// The smallest overload. It fills every audio slot with a Null implementation and passes null
    /// for the runtime configuration store. Its default factory builds a ScenarioSimulationRunner
    /// from the given event consumer, null and 1d. This suits hosts that only need simulated
    /// transcripts.
    /// </summary>
    public MeetingModeViewModel(
        IMeetingDataStore dataStore,
        IAnswerGenerationProvider answerProvider,
        IMonotonicClock clock,
        Dispatcher dispatcher,
        ILogger<MeetingModeViewModel> logger)
        : this(
            dataStore,
            answerProvider,
            new NullAudioDeviceService(),
            new NullAudioCaptureService(),
            new NullAudioTranscriptionService(),
            clock,
            dispatcher,
            logger,
            eventConsumer => new ScenarioSimulationRunner(eventConsumer, null, 1d),
            null)
    {
    }

    /// <summary>
    /// Like the overload above, all audio and transcription services are Null implementations. The
    /// caller supplies the scenario runner factory and, optionally, the runtime configuration
    /// store, which stays null when omitted.
    /// </summary>
    public MeetingModeViewModel(
        IMeetingDataStore dataStore,
        IAnswerGenerationProvider answerProvider,
        IMonotonicClock clock,
        Dispatcher dispatcher,
        ILogger<MeetingModeViewModel> logger,
        Func<Func<TranscriptEvent, CancellationToken, ValueTask>, IScenarioSimulationRunner> scenarioRunnerFactory,
        IRuntimeConfigurationStore? runtimeConfigurationStore = null)
        : this(
            dataStore,
            answerProvider,
            new NullAudioDeviceService(),
            new NullAudioCaptureService(),
            new NullAudioTranscriptionService(),
            clock,
            dispatcher,
            logger,
            scenarioRunnerFactory,
            runtimeConfigurationStore)
    {
    }

    /// <summary>
    /// Uses the caller's real audio device and capture services but a
    /// NullAudioTranscriptionService. With this overload, captured audio has no transcription
    /// service behind it other than the Null one.
    /// </summary>
    public MeetingModeViewModel(
        IMeetingDataStore dataStore,
        IAnswerGenerationProvider answerProvider,
        IAudioDeviceService audioDeviceService,
        IAudioCaptureService audioCaptureService,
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
            new NullAudioTranscriptionService(),
            clock,
            dispatcher,
            logger,
            scenarioRunnerFactory,
            runtimeConfigurationStore)
    {
    }
}
