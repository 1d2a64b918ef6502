/*
 * Exposes one update offer to the update dialog: version text, release notes and three commands.
 * Download opens the URL through the shell only when it is an absolute HTTPS address. Dismiss runs
 * the supplied close action unless the update is required. The third command shuts down the whole
 * application.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed class ApplicationUpdateViewModel : ObservableObject
{
    private readonly Action _close;

    public ApplicationUpdateViewModel(ApplicationUpdate update, Action close)
    {
        _close = close;
        InstalledVersion = update.InstalledVersion;
        LatestVersion = update.LatestVersion;
        ReleaseNotes = update.ReleaseNotes;
        IsRequired = update.IsRequired;
        DownloadUrl = update.DownloadUrl;

        DownloadCommand = new RelayCommand(OpenDownload, () => CanDownload);
        DismissCommand = new RelayCommand(close, () => !IsRequired);
        CloseApplicationCommand = new RelayCommand(() => Application.Current.Shutdown());
    }

    public string InstalledVersion { get; }
    public string LatestVersion { get; }
    public string? ReleaseNotes { get; }
    public bool IsRequired { get; }
    public string DownloadUrl { get; }
    /// <summary>
    /// A relative path or any scheme other than https yields false, which disables the download
    /// command.
    /// </summary>
    public bool CanDownload => Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps;
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);
    public ICommand DownloadCommand { get; }
    public ICommand DismissCommand { get; }
    public ICommand CloseApplicationCommand { get; }

    private void OpenDownload()
    {
        // Rechecked here because Execute can be called without a prior CanExecute check.
        if (!CanDownload)
            return;

        Process.Start(new ProcessStartInfo(DownloadUrl)
        {
            UseShellExecute = true
        });
    }
}
