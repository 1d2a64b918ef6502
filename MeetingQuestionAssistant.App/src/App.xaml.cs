/*
 * Builds the dependency-injection container at startup, then moves the app between the sign-in
 * window and the main window. A singleton authentication view model raises AccessGranted and
 * SignedOut, and the two handlers here swap the windows in response. Each grant opens a new async
 * service scope, so the main window and its scoped view model, update coordinator and audio
 * services are created for that session. The scope is disposed when its main window closes.
 */
using System.Windows;
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.App.ViewModels;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Engine;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Simulation;
using MeetingQuestionAssistant.Infrastructure.AI;
using MeetingQuestionAssistant.Infrastructure.Audio;
using MeetingQuestionAssistant.Infrastructure.Documents;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using MeetingQuestionAssistant.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App;

/// <summary>
/// The composition root. App.xaml is built as a page, so this Main is the entry point.
/// </summary>
public partial class App : Application
{
    private ServiceProvider _services = null!;
    private SignInWindow? _signInWindow;
    private MainWindow? _mainWindow;

    /// <summary>
    /// WPF requires the thread that creates windows to be single-threaded apartment, and this Main
    /// creates every window on it.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new App();
        // Loads the resources declared in App.xaml before Run starts the message loop; Run then
        // triggers OnStartup.
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The settings and auth stores keep their own default folder; the database sits beside the
        // stand-ins' files in a folder named after the solution.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingQuestionAssistant");
        // One configuration store instance is registered and also passed to the session and
        // saved-login stores, so all three work on the same object.
        var configuration = new WindowsRuntimeConfigurationStore();
        var services = new ServiceCollection()
            .AddLogging(logging => logging.AddDebug())
            .AddSingleton<IRuntimeConfigurationStore>(configuration)
            .AddSingleton<IAuthSessionStore>(new WindowsAuthSessionStore(configuration))
            .AddSingleton<ISavedLoginCredentialStore>(new WindowsSavedLoginCredentialStore(configuration))
            .AddSingleton<IMeetingDataStore>(new WinSqliteMeetingDataStore(Path.Combine(root, "meetings.db")))
            .AddSingleton<IAnswerGenerationProvider, OpenAiResponsesAnswerProvider>()
            .AddSingleton<IContextCandidateExtractionProvider, OpenAiResponsesContextExtractionProvider>()
            .AddSingleton<IQuestionAnalysisProvider, OpenAiResponsesQuestionAnalysisProvider>()
            .AddSingleton<IPreparedAnswerSemanticMatcher, OpenAiResponsesPreparedAnswerSemanticMatcher>()
            .AddSingleton<ILocalDocumentTextExtractor, LocalDocumentTextExtractor>()
            .AddSingleton<IWindowCaptureProtectionService, WindowCaptureProtectionService>()
            .AddSingleton<IApplicationVersionProvider, AssemblyApplicationVersionProvider>()
            .AddSingleton<IApplicationReleaseManifestService, LocalFileReleaseManifestService>()
            .AddSingleton<IAuthenticationService, LocalAccountAuthenticationService>()
            .AddSingleton<IBetaEntitlementService, RefusingBetaEntitlementService>()
            .AddSingleton<IFeedbackSubmissionService, LocalFileFeedbackSubmissionService>()
            .AddSingleton<IMonotonicClock, StopwatchMonotonicClock>()
            .AddSingleton(Dispatcher)
            .AddSingleton<Func<Func<TranscriptEvent, CancellationToken, ValueTask>, IScenarioSimulationRunner>>(
                _ => consumer => new ScenarioSimulationRunner(consumer, null, 1d))
            .AddSingleton<AuthenticationViewModel>()
            .AddSingleton<Func<FeedbackWindow>>(provider => () => new FeedbackWindow(ActivatorUtilities.CreateInstance<FeedbackViewModel>(provider)))
            // A signed-in session owns its own view model, update check and audio services: the view
            // model never unsubscribes from the audio events, and shutdown is final for both.
            .AddScoped<IAudioDeviceService, WindowsAudioDeviceService>()
            .AddScoped<IAudioCaptureService, WindowsAudioCaptureService>()
            .AddScoped<IAudioTranscriptionService, StandInAudioTranscriptionService>()
            .AddScoped(provider => ActivatorUtilities.CreateInstance<MeetingModeViewModel>(provider))
            .AddScoped<ApplicationUpdatePromptCoordinator>()
            .AddScoped<MainWindow>();
        // The root provider lives for the whole run; scoped services are only resolved from the
        // per-session scopes created in OnAccessGranted.
        _services = services.BuildServiceProvider();

        var authentication = _services.GetRequiredService<AuthenticationViewModel>();
        // Handlers are attached before the sign-in window is shown, so any grant or sign-out it
        // triggers reaches them.
        authentication.AccessGranted += OnAccessGranted;
        authentication.SignedOut += OnSignedOut;
        ShowSignIn();
    }

    private void ShowSignIn()
    {
        // Every sign-in window is bound to the same singleton view model, so its state carries
        // over between sessions.
        _signInWindow = new SignInWindow(_services.GetRequiredService<AuthenticationViewModel>());
        _signInWindow.Show();
    }

    // The next window is shown before the previous one closes, so the app never has zero windows
    // and only closing the last one ends it.
    private void OnAccessGranted(object? sender, EventArgs e)
    {
        // A repeated grant while a session window is open is ignored, so no second scope or main
        // window is created.
        if (_mainWindow is not null)
            return;

        var scope = _services.CreateAsyncScope();
        _mainWindow = scope.ServiceProvider.GetRequiredService<MainWindow>();
        // Disposing the scope on close releases that session's scoped services, including the
        // audio capture and transcription services.
        _mainWindow.Closed += async (_, _) => await scope.DisposeAsync();
        _mainWindow.Show();
        _signInWindow?.Close();
        _signInWindow = null;
    }

    private void OnSignedOut(object? sender, EventArgs e)
    {
        ShowSignIn();
        // Closing raises the Closed handler above, which disposes this session's scope before the
        // field is cleared.
        _mainWindow?.Close();
        _mainWindow = null;
    }
}
