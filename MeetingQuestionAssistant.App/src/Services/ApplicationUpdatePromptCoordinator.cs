/*
 * Runs a single update check: it requests the beta release manifest while a ten-second delay runs,
 * compares the installed version with the manifest, and passes any resulting update to a prompt
 * callback supplied by the caller. Each step rewrites an eight-line Diagnostics text and raises
 * DiagnosticsChanged so a view can show progress. Dispose cancels the token shared by the delay
 * and the manifest request, and a cancellation caught after that is swallowed. After a prompt is
 * scheduled, its owner can change just the dialog line through SetDialogState.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;

namespace MeetingQuestionAssistant.App.Services;

public sealed class ApplicationUpdatePromptCoordinator : IDisposable
{
    private readonly IApplicationReleaseManifestService _releaseManifestService;
    private readonly IApplicationVersionProvider _versionProvider;
    private readonly ILogger<ApplicationUpdatePromptCoordinator> _logger;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Defaults to Task.Delay. A substitute passed to the constructor controls the ten-second wait,
    /// for example to skip it.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Stays 0 until the first StartAsync call, then becomes 1. Interlocked.Exchange ensures that
    /// only one caller, even across threads, starts a check.
    /// </summary>
    private int _started;

    /// <summary>
    /// Holds eight lines in a fixed order. SetDialogState depends on the count of 8 and on "Dialog
    /// state" being at index 6.
    /// </summary>
    public string Diagnostics { get; private set; } =
        "Check state: Not started\nConfiguration available: unknown\nInstalled version: unknown\nManifest status: Not requested\nRemote version: unknown\nDecision: Not decided\nDialog state: Not scheduled\nLast failure category: None";

    public event EventHandler? DiagnosticsChanged;

    public ApplicationUpdatePromptCoordinator(
        IApplicationReleaseManifestService releaseManifestService,
        IApplicationVersionProvider versionProvider,
        ILogger<ApplicationUpdatePromptCoordinator> logger,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _releaseManifestService = releaseManifestService;
        _versionProvider = versionProvider;
        _logger = logger;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Later calls return a completed task, so any showPrompt callback passed to them is never
    /// used.
    /// </summary>
    public Task StartAsync(Func<ApplicationUpdate, Task> showPrompt)
        => Interlocked.Exchange(ref _started, 1) == 0
            ? CheckAsync(showPrompt)
            : Task.CompletedTask;

    private async Task CheckAsync(Func<ApplicationUpdate, Task> showPrompt)
    {
        try
        {
            SetDiagnostics("Started", "unknown", _versionProvider.Current.DisplayVersion, "Requesting", "unknown", "Not decided", "Not scheduled", "None");
            _logger.LogInformation("Update check started. Installed version: {InstalledVersion}.", _versionProvider.Current.DisplayVersion);
            // The request starts before the delay so the two run together. If the manifest arrives
            // after 3 s it is used at 10 s; if it arrives after 14 s it is used at 14 s.
            var manifestTask = _releaseManifestService.GetBetaReleaseAsync(_shutdown.Token);
            await _delay(TimeSpan.FromSeconds(10), _shutdown.Token);
            var manifest = await manifestTask;
            // A status with an HTTP code gives text such as "HTTP 200; row returned; parse
            // succeeded". Without a code it gives the failure category, or "Loaded" when that is
            // null. A null status gives "Unavailable".
            var status = _releaseManifestService.LastStatus;
            var manifestStatus = status is null
                ? "Unavailable"
                : status.HttpStatusCode is not null
                    ? $"HTTP {status.HttpStatusCode}; row {(status.BetaRowReturned ? "returned" : "missing")}; parse {(status.ParseSucceeded ? "succeeded" : "failed")}"
                    : status.FailureCategory ?? "Loaded";
            // A null manifest ends the check without evaluation. The failure line falls back to
            // "Manifest unavailable" when the status has no category.
            if (manifest is null)
            {
                SetDiagnostics("Completed", status?.ConfigurationAvailable == true ? "yes" : "no", _versionProvider.Current.DisplayVersion, manifestStatus, "unknown", "None", "Not scheduled", status?.FailureCategory ?? "Manifest unavailable");
                return;
            }

            var update = ApplicationUpdateEvaluator.Evaluate(_versionProvider.Current, manifest);
            var decision = update is null ? "None" : update.IsRequired ? "Required" : "Optional";
            // "Scheduled" is written before the prompt runs, so any later dialog progress comes
            // only through SetDialogState.
            SetDiagnostics("Completed", status?.ConfigurationAvailable == true ? "yes" : "no", _versionProvider.Current.DisplayVersion, manifestStatus, manifest.LatestVersion, decision, update is null ? "Not scheduled" : "Scheduled", "None");
            _logger.LogInformation("Update manifest decision: {Decision}. Remote version: {RemoteVersion}. Mode: {Mode}. Minimum supported: {MinimumSupportedVersion}.", decision, manifest.LatestVersion, manifest.UpdateMode, manifest.MinimumSupportedVersion ?? "none");
            if (update is not null)
            {
                // Because showPrompt is awaited, an exception from the dialog reaches the general
                // catch below.
                await showPrompt(update);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Reached by any failure other than cancellation after disposal, whether it comes from
            // the delay, the request, evaluation or showPrompt. All earlier progress in
            // Diagnostics is replaced.
            SetDiagnostics("Completed", "unknown", _versionProvider.Current.DisplayVersion, "Unavailable", "unknown", "None", "Failed", "Dialog or orchestration failure");
            _logger.LogWarning(ex, "Application update check failed.");
        }
    }

    public void SetDialogState(string state)
    {
        // If the text does not split into exactly eight lines, nothing changes and no event is
        // raised.
        var lines = Diagnostics.Split('\n');
        if (lines.Length == 8)
        {
            lines[6] = "Dialog state: " + state;
            Diagnostics = string.Join("\n", lines);
            DiagnosticsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SetDiagnostics(
        string checkState,
        string configuration,
        string installed,
        string manifest,
        string remote,
        string decision,
        string dialog,
        string failure)
    {
        // Rebuilds all eight lines at once. The order must match the initial text and the index
        // that SetDialogState uses.
        Diagnostics = $"Check state: {checkState}\nConfiguration available: {configuration}\nInstalled version: {installed}\nManifest status: {manifest}\nRemote version: {remote}\nDecision: {decision}\nDialog state: {dialog}\nLast failure category: {failure}";
        DiagnosticsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cancelling ends a pending ten-second wait early, and that cancellation leaves Diagnostics as
    /// it was.
    /// </summary>
    public void Dispose() => _shutdown.Cancel();
}
