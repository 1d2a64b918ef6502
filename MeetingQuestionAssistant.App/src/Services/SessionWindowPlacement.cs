using System.Windows;

namespace MeetingQuestionAssistant.App.Services;

/// <summary>Keeps a stored overlay size and position usable on the screens present now.</summary>
public static class SessionWindowPlacement
{
    private const double DefaultWidth = 720, DefaultHeight = 540;
    private const double MinimumWidth = 320, MinimumHeight = 200, MaximumSide = 8192;

    /// <summary>Null, NaN or out-of-range values replace both sides with the default size.</summary>
    public static (double Width, double Height) ValidateSize(double? width, double? height) =>
        width is { } w && height is { } h && w is >= MinimumWidth and <= MaximumSide && h is >= MinimumHeight and <= MaximumSide
            ? (w, h)
            : (DefaultWidth, DefaultHeight);

    /// <summary>
    /// A missing position, or one that no longer touches the virtual screen (its monitor is gone),
    /// centres the window in the work area; otherwise it is clamped inside the virtual screen.
    /// </summary>
    public static Point ValidatePosition(double? left, double? top, double width, double height, Rect virtualScreenBounds, Rect workArea)
    {
        if (left is not { } x || top is not { } y || !double.IsFinite(x) || !double.IsFinite(y)
            || !virtualScreenBounds.IntersectsWith(new Rect(x, y, width, height)))
        {
            return new Point(
                workArea.Left + Math.Max(0, (workArea.Width - width) / 2),
                workArea.Top + Math.Max(0, (workArea.Height - height) / 2));
        }

        return new Point(
            Math.Clamp(x, virtualScreenBounds.Left, Math.Max(virtualScreenBounds.Left, virtualScreenBounds.Right - width)),
            Math.Clamp(y, virtualScreenBounds.Top, Math.Max(virtualScreenBounds.Top, virtualScreenBounds.Bottom - height)));
    }
}
