/*
 * Floating live-session window that restores its saved size and position, reports every move or
 * resize back to the view model, and undoes minimizing. When the native handle exists, it applies
 * capture protection if privacy is enabled and records the outcome either way. A user close never
 * closes it directly: it is cancelled and asks the view model to end the session. The window
 * closes for real only through CloseAfterSessionEnded, which clears protection, saves the layout
 * and allows the close.
 */
using System.Windows;
using System.Windows.Input;
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.App.ViewModels;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App;

public partial class SessionWindow : Window
{
    private readonly MeetingModeViewModel _viewModel;
    private readonly ILogger<SessionWindow> _logger;
    private readonly WindowCaptureProtectionSession _captureProtectionSession;
    private IntPtr _windowHandle;
    private bool _protectionApplied;
    /// <summary>
    /// Set only by CloseAfterSessionEnded; without it every OnClosing cancels.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while an end-session request from a close attempt is pending, so repeated close clicks
    /// do not start another.
    /// </summary>
    private bool _ending;

    public SessionWindow(
        MeetingModeViewModel viewModel,
        ILogger<SessionWindow> logger,
        IWindowCaptureProtectionService captureProtectionService)
    {
        _viewModel = viewModel;
        _logger = logger;
        _captureProtectionSession = new WindowCaptureProtectionSession(captureProtectionService);
        DataContext = viewModel;
        InitializeComponent();

        RestoreLayout();
        LocationChanged += (_, _) => CaptureLayout();
        SizeChanged += (_, _) => CaptureLayout();
        // Minimizing is undone at once, so the window stays on screen during a session.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
        };
        SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// The window handle only exists from SourceInitialized onward, which is why protection is
    /// applied here and not in the constructor.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // With privacy off, Apply still runs with protection not requested so its result is
        // recorded; _protectionApplied stays false, so ClearCaptureProtection later does nothing.
        if (!_viewModel.LiveSessionPrivacyEnabled)
        {
            _viewModel.RecordCaptureProtectionResult(
                _captureProtectionSession.Apply(_windowHandle, protectionRequested: false),
                handleAvailable: _windowHandle != IntPtr.Zero);
            return;
        }

        var result = _captureProtectionSession.Apply(_windowHandle, protectionRequested: true);
        _protectionApplied = result.IsApplied;
        _viewModel.RecordCaptureProtectionResult(result, handleAvailable: _windowHandle != IntPtr.Zero);
        if (result.Win32ErrorCode is { } errorCode)
        {
            _logger.LogWarning(
                "Session capture protection failed with Win32 error {Win32ErrorCode}",
                errorCode);
        }
    }

    public void CloseAfterSessionEnded()
    {
        // Protection is cleared and the layout captured before _allowClose is set, so the final
        // OnClosing saves the same layout.
        ClearCaptureProtection();
        CaptureLayout();
        _viewModel.SaveSessionWindowPreferences();
        _allowClose = true;
        Close();
    }

    private void OnDragSurfaceMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The layout is saved on every close attempt, including those that get cancelled.
        CaptureLayout();
        _viewModel.SaveSessionWindowPreferences();

        if (_allowClose)
        {
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        if (_ending)
            return;

        _ending = true;
        try
        {
            await _viewModel.EndSessionFromWindowCloseAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ending the meeting from the Session window close action failed.");
            // Resetting _ending after a failure lets the user try closing again.
            _ending = false;
        }
    }

    private void ClearCaptureProtection()
    {
        if (!_protectionApplied)
            return;

        var result = _captureProtectionSession.Cleanup();
        _protectionApplied = false;
        _viewModel.RecordCaptureProtectionCleanup(result);
        if (result.Outcome == WindowCaptureProtectionOutcome.NativeCallFailed)
        {
            _logger.LogWarning(
                "Clearing Session capture protection failed with Win32 error {Win32ErrorCode}",
                result.Win32ErrorCode);
        }
    }

    private void RestoreLayout()
    {
        // Size is validated first because the position check uses the resulting Width and Height
        // against the virtual screen (all monitors) and the primary work area.
        var preferences = _viewModel.GetSessionWindowPreferences();
        (Width, Height) = SessionWindowPlacement.ValidateSize(
            preferences.Width,
            preferences.Height);
        var virtualScreenBounds = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        var position = SessionWindowPlacement.ValidatePosition(
            preferences.Left,
            preferences.Top,
            Width,
            Height,
            virtualScreenBounds,
            SystemParameters.WorkArea);
        Left = position.X;
        Top = position.Y;
    }

    private void CaptureLayout()
    {
        // Skipped before load or while Left or Top is unset (NaN), so an unplaced window cannot
        // overwrite the saved layout.
        if (!IsLoaded || double.IsNaN(Left) || double.IsNaN(Top))
            return;

        _viewModel.UpdateSessionWindowLayout(ActualWidth, ActualHeight, Left, Top);
    }
}
