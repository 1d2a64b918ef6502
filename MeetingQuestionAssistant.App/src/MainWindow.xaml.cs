/*
 * Hosts the signed-in workspace and hands the screen over to a SessionWindow whenever the view
 * model enters live session mode, hiding itself meanwhile and coming back in its earlier window
 * state when the session ends. When it loads, it starts the update check with a callback that
 * shows the update dialog modally on the UI thread. It keeps at most one feedback window open at a
 * time. Closing runs through a three-state shutdown: the first close is cancelled, cleanup is
 * awaited for up to five seconds, and then the window closes itself again and that close passes
 * through.
 */
using System.ComponentModel;
using System.Windows;
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.App.ViewModels;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App;

public partial class MainWindow : Window
{
    private readonly MeetingModeViewModel _viewModel;
    private readonly ILogger<MainWindow> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IWindowCaptureProtectionService _captureProtectionService;
    private readonly AuthenticationViewModel _authenticationViewModel;
    private readonly Func<FeedbackWindow> _feedbackWindowFactory;
    private readonly ApplicationUpdatePromptCoordinator _updatePromptCoordinator;
    /// <summary>
    /// Null whenever no session window is open; cleared by the window's Closed handler and by the
    /// explicit close paths below.
    /// </summary>
    private SessionWindow? _sessionWindow;
    private FeedbackWindow? _feedbackWindow;
    /// <summary>
    /// Never holds Minimized, so restoring it after a session cannot leave the workspace hidden.
    /// </summary>
    private WindowState _workspaceWindowStateBeforeSession;
    /// <summary>
    /// Moves only forward, NotStarted to InProgress to Completed, and gates both mode switching and
    /// OnClosing.
    /// </summary>
    private ShutdownState _shutdownState;

    public MainWindow(
        MeetingModeViewModel viewModel,
        AuthenticationViewModel authenticationViewModel,
        ILogger<MainWindow> logger,
        ILoggerFactory loggerFactory,
        IWindowCaptureProtectionService captureProtectionService,
        Func<FeedbackWindow> feedbackWindowFactory,
        ApplicationUpdatePromptCoordinator updatePromptCoordinator)
    {
        _viewModel = viewModel;
        _authenticationViewModel = authenticationViewModel;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _captureProtectionService = captureProtectionService;
        _feedbackWindowFactory = feedbackWindowFactory;
        _updatePromptCoordinator = updatePromptCoordinator;
        // Set before InitializeComponent so the XAML bindings resolve against the meeting view
        // model on their first evaluation.
        DataContext = viewModel;

        InitializeComponent();
        // The account area binds to the authentication view model instead of the inherited meeting
        // view model.
        AccountArea.DataContext = _authenticationViewModel;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _updatePromptCoordinator.DiagnosticsChanged += OnUpdateDiagnosticsChanged;
        // Seeds the current diagnostics, since DiagnosticsChanged reports only later changes.
        _viewModel.UpdateCheckDiagnostics = _updatePromptCoordinator.Diagnostics;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Queued through the Dispatcher so window work runs on the UI thread whichever thread
        // raised the change.
        if (e.PropertyName == nameof(MeetingModeViewModel.IsLiveSessionMode))
            _ = Dispatcher.InvokeAsync(UpdateWindowMode);
    }

    private void UpdateWindowMode()
    {
        // Once shutdown has begun, mode changes are ignored so the workspace is not shown again
        // while closing.
        if (_shutdownState != ShutdownState.NotStarted)
            return;

        if (_viewModel.IsLiveSessionMode)
        {
            // Entering live mode again while a session window exists reuses it, and only hides and
            // re-activates.
            if (_sessionWindow is null)
            {
                // A workspace minimized at session start is recorded as Normal, so it returns
                // visible; Maximized is kept as Maximized.
                _workspaceWindowStateBeforeSession = WindowState == WindowState.Minimized
                    ? WindowState.Normal
                    : WindowState;
                _sessionWindow = new SessionWindow(
                    _viewModel,
                    _loggerFactory.CreateLogger<SessionWindow>(),
                    _captureProtectionService);
                // Clearing the field on Closed lets the next switch to live mode build a fresh
                // window.
                _sessionWindow.Closed += (_, _) => _sessionWindow = null;
                _sessionWindow.Show();
            }

            Hide();
            _viewModel.RecordLiveWindowDiagnostics(
                hostIsLive: true,
                sessionWindowShowInTaskbar: _sessionWindow.ShowInTaskbar,
                workspaceVisibility: Visibility,
                workspaceShowInTaskbar: ShowInTaskbar);
            _sessionWindow.Activate();
            return;
        }

        // Leaving live mode: the session window is closed through the path that bypasses its
        // end-session prompt.
        if (_sessionWindow is not null)
        {
            _sessionWindow.CloseAfterSessionEnded();
            _sessionWindow = null;
        }

        Show();
        ShowInTaskbar = true;
        WindowState = _workspaceWindowStateBeforeSession;
        Activate();
        _viewModel.RecordLiveWindowDiagnostics(
            hostIsLive: false,
            sessionWindowShowInTaskbar: false,
            workspaceVisibility: Visibility,
            workspaceShowInTaskbar: ShowInTaskbar);
    }

    /// <summary>
    /// The update check is started without awaiting, so it runs alongside view model
    /// initialization.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Authenticated main window loaded; scheduling the per-session update check.");
        _updatePromptCoordinator.StartAsync(ShowUpdateDialogAsync);
        await _viewModel.InitializeAsync();
    }

    private void OnUpdateDiagnosticsChanged(object? sender, EventArgs e)
    {
        _ = Dispatcher.InvokeAsync(() => _viewModel.UpdateCheckDiagnostics = _updatePromptCoordinator.Diagnostics);
    }

    /// <summary>
    /// The returned Task completes only after the modal dialog closes, because ShowDialog blocks
    /// inside the dispatcher callback.
    /// </summary>
    private Task ShowUpdateDialogAsync(Core.Models.ApplicationUpdate update)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            // Dialog state moves from "Show requested" to "Shown" on Loaded and to "Closed" on
            // Closed.
            _updatePromptCoordinator.SetDialogState("Show requested");
            _logger.LogInformation("Update dialog show requested. Owner visible: {OwnerVisible}.", IsVisible);
            var dialog = new UpdateWindow(update) { Owner = this };
            dialog.Loaded += (_, _) =>
            {
                _updatePromptCoordinator.SetDialogState("Shown");
                _logger.LogInformation("Update dialog shown.");
            };
            dialog.Closed += (_, _) =>
            {
                _updatePromptCoordinator.SetDialogState("Closed");
                _logger.LogInformation("Update dialog closed.");
            };
            dialog.ShowDialog();
        }).Task;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.CloseWindow(this);
    }

    private void OnSignOutClick(object sender, RoutedEventArgs e)
    {
        _authenticationViewModel.SignOutCommand.Execute(null);
    }

    private void OnSendFeedbackClick(object sender, RoutedEventArgs e)
    {
        // A second click activates the open feedback window instead of creating another one;
        // Closed clears the field so a later click creates a new one.
        if (_feedbackWindow is null)
        {
            _feedbackWindow = _feedbackWindowFactory();
            _feedbackWindow.Owner = this;
            _feedbackWindow.Closed += (_, _) => _feedbackWindow = null;
            _feedbackWindow.Show();
        }
        else
        {
            _feedbackWindow.Activate();
        }
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        // Completed is reached only after cleanup; the Close queued at the end of this method
        // arrives here and closes for real.
        if (_shutdownState == ShutdownState.Completed)
        {
            base.OnClosing(e);
            return;
        }

        // Close requests that arrive while cleanup is running are cancelled and ignored.
        if (_shutdownState == ShutdownState.InProgress)
        {
            e.Cancel = true;
            return;
        }

        // Cancel is set before the first await, because WPF reads it as soon as this async void
        // handler yields.
        e.Cancel = true;
        _shutdownState = ShutdownState.InProgress;

        try
        {
            // The session window closes first, so its layout is captured before the preferences
            // are saved.
            _sessionWindow?.CloseAfterSessionEnded();
            _viewModel.SaveSessionWindowPreferences();
            var cleanup = _viewModel.ShutdownAsync();

            try
            {
                // If cleanup does not finish within five seconds, shutdown goes on and cleanup
                // keeps running, with any later fault logged by the continuation.
                await cleanup.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("WPF shutdown cleanup exceeded the five-second bound; application shutdown will continue.");
                _ = cleanup.ContinueWith(
                    completed => _logger.LogError(completed.Exception, "Background shutdown cleanup failed after the shutdown bound."),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WPF shutdown cleanup failed.");
        }

        // Marked Completed before detaching handlers, so the queued Close below takes the
        // pass-through branch.
        _shutdownState = ShutdownState.Completed;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _updatePromptCoordinator.DiagnosticsChanged -= OnUpdateDiagnosticsChanged;
        if (_sessionWindow is not null)
        {
            _sessionWindow.CloseAfterSessionEnded();
            _sessionWindow = null;
        }

        _feedbackWindow?.Close();
        _updatePromptCoordinator.Dispose();
        // BeginInvoke defers the second Close until this handler has returned.
        Dispatcher.BeginInvoke(Close);
    }

    private enum ShutdownState
    {
        NotStarted,
        InProgress,
        Completed
    }
}
