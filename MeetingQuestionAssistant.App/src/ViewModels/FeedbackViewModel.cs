/*
 * Collects a feedback form and sends it with the submission service, using the session from the
 * shared AuthenticationViewModel. That session is set only after online sign-in with Active
 * entitlement. When signed out or using offline access, submission stops with the generic message.
 * IsBusy disables SubmitCommand while a send is running. Fields are cleared only after the service
 * reports success.
 */
using System.Collections.ObjectModel;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed class FeedbackViewModel : ObservableObject
{
    private readonly IFeedbackSubmissionService _feedbackSubmissionService;
    private readonly AuthenticationViewModel _authenticationViewModel;

    private bool _isStatusError;
    private bool _isBusy;
    /// <summary>
    /// The default must be one of the FeedbackTypes strings; it maps to GeneralFeedback.
    /// </summary>
    private string _selectedFeedbackType = "General Feedback";
    private string _title = string.Empty;
    private string _description = string.Empty;
    private string _statusMessage = string.Empty;

    /// <summary>
    /// These strings must match ToFeedbackType exactly. A renamed entry would quietly be sent as
    /// GeneralFeedback.
    /// </summary>
    public ObservableCollection<string> FeedbackTypes { get; } =
    [
        "Bug Report",
        "Feature Request",
        "General Feedback"
    ];

    public FeedbackViewModel(
        IFeedbackSubmissionService feedbackSubmissionService,
        AuthenticationViewModel authenticationViewModel)
    {
        _feedbackSubmissionService = feedbackSubmissionService;
        _authenticationViewModel = authenticationViewModel;
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => !IsBusy);
    }

    public AsyncRelayCommand SubmitCommand
    {
        get;
    }

    public string SelectedFeedbackType
    {
        get => _selectedFeedbackType;
        set => SetProperty(ref _selectedFeedbackType, value);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsStatusError
    {
        get => _isStatusError;
        private set => SetProperty(ref _isStatusError, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                SubmitCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private async Task SubmitAsync()
    {
        // Empty or whitespace-only fields are rejected before the busy state, so the service is
        // not called.
        if (string.IsNullOrWhiteSpace(Title) || string.IsNullOrWhiteSpace(Description))
        {
            SetStatus("Enter a title and description before sending feedback.", isError: true);
            return;
        }

        // A null session gives the generic retry message instead of calling the service without
        // one.
        var session = _authenticationViewModel.CurrentSession;
        if (session is null)
        {
            SetStatus("Unable to send feedback right now. Please try again.", isError: true);
            return;
        }

        // Going busy first disables the command, so a second click cannot send the same feedback
        // twice.
        IsBusy = true;
        SetStatus("Sending feedback...", isError: false);
        try
        {
            var result = await _feedbackSubmissionService.SubmitAsync(
                session,
                new FeedbackSubmission(ToFeedbackType(SelectedFeedbackType), Title, Description));

            // The service's own message is shown either way. Only success clears Title and
            // Description, and the selected type is kept.
            SetStatus(result.UserMessage, isError: !result.Succeeded);
            if (result.Succeeded)
            {
                Title = string.Empty;
                Description = string.Empty;
            }
        }
        catch (Exception)
        {
            // As in authentication, a failing service gives the generic message and no exception
            // text; the fields are kept for a retry.
            SetStatus("Unable to send feedback right now. Please try again.", isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        IsStatusError = isError;
    }

    /// <summary>
    /// Any text not listed, including a changed label, falls back to GeneralFeedback.
    /// </summary>
    private static FeedbackType ToFeedbackType(string value) =>
        value switch
        {
            "Bug Report" => FeedbackType.BugReport,
            "Feature Request" => FeedbackType.FeatureRequest,
            _ => FeedbackType.GeneralFeedback
        };
}
