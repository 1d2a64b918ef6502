/*
 * Excludes a window from screen capture and lifts that exclusion again, reporting each attempt as
 * a timestamped outcome. The session stores the handle given to Apply and checks the request, the
 * handle and the Windows build before it calls the service. Cleanup later calls the service with
 * that same handle to restore normal display. The service wraps SetWindowDisplayAffinity and turns
 * a false return into the last Win32 error code.
 */
using System.Runtime.InteropServices;

namespace MeetingQuestionAssistant.App.Services;

public enum WindowCaptureProtectionOutcome
{
    Applied,
    Cleared,
    NotApplied,
    UnsupportedOperatingSystem,
    WindowHandleUnavailable,
    NativeCallFailed
}

/// <summary>
/// Win32ErrorCode is set only for NativeCallFailed; every other outcome is built with a null error.
/// </summary>
public sealed record WindowCaptureProtectionResult(WindowCaptureProtectionOutcome Outcome, int? Win32ErrorCode, DateTimeOffset Timestamp)
{
    public bool IsApplied => Outcome == WindowCaptureProtectionOutcome.Applied;
}

public interface IWindowCaptureProtectionService
{
    /// <returns>Null on success, otherwise the Win32 error code.</returns>
    int? SetExcludedFromCapture(IntPtr windowHandle, bool excluded);
}

/// <summary>Keeps a window out of screen captures and recordings with SetWindowDisplayAffinity.</summary>
public sealed class WindowCaptureProtectionService : IWindowCaptureProtectionService
{
    private const uint WdaNone = 0x00000000;
    private const uint WdaExcludeFromCapture = 0x00000011;

    public int? SetExcludedFromCapture(IntPtr windowHandle, bool excluded) =>
        SetWindowDisplayAffinity(windowHandle, excluded ? WdaExcludeFromCapture : WdaNone) ? null : Marshal.GetLastPInvokeError();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
}

/// <summary>Protection of one window: remembers the handle from Apply so Cleanup can lift it.</summary>
public sealed class WindowCaptureProtectionSession(IWindowCaptureProtectionService service)
{
    private IntPtr _windowHandle;

    public WindowCaptureProtectionResult Apply(IntPtr windowHandle, bool protectionRequested)
    {
        // The handle is stored before any check, so even a not-requested or unsupported Apply
        // leaves Cleanup something to reset.
        _windowHandle = windowHandle;
        if (!protectionRequested) return Result(WindowCaptureProtectionOutcome.NotApplied);
        if (windowHandle == IntPtr.Zero) return Result(WindowCaptureProtectionOutcome.WindowHandleUnavailable);
        // WDA_EXCLUDEFROMCAPTURE exists from Windows 10 version 2004 (build 19041).
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)) return Result(WindowCaptureProtectionOutcome.UnsupportedOperatingSystem);
        // Only this call reaches the native API in Apply; the three checks above return without
        // touching the window.
        var error = service.SetExcludedFromCapture(windowHandle, true);
        return Result(error is null ? WindowCaptureProtectionOutcome.Applied : WindowCaptureProtectionOutcome.NativeCallFailed, error);
    }

    public WindowCaptureProtectionResult Cleanup()
    {
        // Zero means Apply was never called or was given no handle, so there is nothing to reset.
        if (_windowHandle == IntPtr.Zero) return Result(WindowCaptureProtectionOutcome.WindowHandleUnavailable);
        // Passing false selects WdaNone, which returns the window to normal display affinity.
        var error = service.SetExcludedFromCapture(_windowHandle, false);
        return Result(error is null ? WindowCaptureProtectionOutcome.Cleared : WindowCaptureProtectionOutcome.NativeCallFailed, error);
    }

    private static WindowCaptureProtectionResult Result(WindowCaptureProtectionOutcome outcome, int? error = null) =>
        new(outcome, error, DateTimeOffset.UtcNow);
}
