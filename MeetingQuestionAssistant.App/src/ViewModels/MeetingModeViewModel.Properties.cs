/*
 * Holds the bindable state of the meeting-mode view model: live session text and window
 * preferences, capture privacy, profile selection, the profile-creation wizard, navigation areas,
 * interview history and status strings. Most setters store through SetProperty and, when the value
 * changed, raise notifications for the computed properties that read the same fields, so bound
 * views refresh derived labels without polling. Some setters also have side effects: they persist
 * the runtime configuration, start refresh or save tasks that are not awaited, or pass the mode
 * switch to TrackLifecycleTask. The private Imports helpers remember an origin profile in
 * _importOriginProfileId so a later return can reselect it.
 */
using MeetingQuestionAssistant.Core.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    public AsyncRelayCommand ConfirmMeetingHistoryDeletionCommand { get; }

    /// <summary>
    /// Reads _lastLifecycleTask at the moment of the call, so awaiting the result covers only the
    /// task stored then, not lifecycle work started afterwards.
    /// </summary>
    public Task LastLifecycleTask => _lastLifecycleTask;

    public bool IsLiveSessionMode
    {
        get => _isLiveSessionMode;
        private set
        {
            // The privacy editability flag and its supporting text both derive from this mode, so
            // they are re-announced together. While the mode is on, LiveSessionPrivacyEnabled also
            // refuses changes.
            if (SetProperty(ref _isLiveSessionMode, value))
            {
                OnPropertyChanged(nameof(IsLiveSessionPrivacyEditable));
                OnPropertyChanged(nameof(LiveSessionPrivacySupportingText));
            }
        }
    }

    public string ReadinessMessage
    {
        get => _readinessMessage;
        private set => SetProperty(ref _readinessMessage, value);
    }

    public string SessionQuestion
    {
        get => _sessionQuestion;
        private set => SetProperty(ref _sessionQuestion, value);
    }

    public string SessionAnswer
    {
        get => _sessionAnswer;
        private set => SetProperty(ref _sessionAnswer, value);
    }

    public string SessionAnswerSource
    {
        get => _sessionAnswerSource;
        private set => SetProperty(ref _sessionAnswerSource, value);
    }

    public string SessionSpeakingTime
    {
        get => _sessionSpeakingTime;
        private set => SetProperty(ref _sessionSpeakingTime, value);
    }

    /// <summary>
    /// True when no earlier question is pinned (id null or whitespace) or the pinned id equals the
    /// snapshot's active question. With an id of "q1" and an active question of "q2", or with no
    /// snapshot at all, the result is false and SessionViewLabel shows "PREVIOUS".
    /// </summary>
    public bool IsViewingLive => string.IsNullOrWhiteSpace(_displayedSessionQuestionId) || _displayedSessionQuestionId == _latestMeetingSnapshot?.ActiveQuestionId;

    public bool LiveUpdateAvailable
    {
        get => _liveUpdateAvailable;
        private set => SetProperty(ref _liveUpdateAvailable, value);
    }

    /// <summary>
    /// Computed on each read; none of the setters in this part raise a notification for it.
    /// </summary>
    public string SessionViewLabel => IsViewingLive ? "LIVE" : "PREVIOUS";

    public string LiveQuestionId => _latestMeetingSnapshot?.ActiveQuestionId ?? string.Empty;

    public string DisplayedSessionQuestionId => _displayedSessionQuestionId;

    public double SessionOpacity
    {
        get => _sessionOpacity;
        set
        {
            // NaN or infinite input would survive Math.Clamp, so it falls back to the default
            // opacity instead. Finite values are kept between MinimumSessionOpacity and
            // MaximumSessionOpacity. A bound value of 1.7 is stored as 1.0.
            var normalized = double.IsNaN(value) || double.IsInfinity(value)
                ? DefaultSessionWindowPreferences().Opacity
                : Math.Clamp(value, MinimumSessionOpacity, MaximumSessionOpacity);
            // The percent label reads SessionOpacity, so it is only re-announced when the
            // normalized value actually changed.
            if (SetProperty(ref _sessionOpacity, normalized))
            {
                OnPropertyChanged(nameof(SessionOpacityPercent));
            }
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default. For example, 0.856 gives 85.6, which becomes
    /// "86%", while 0.125 gives 12.5, which becomes "12%".
    /// </summary>
    public string SessionOpacityPercent => $"{Math.Round(SessionOpacity * 100):0}%";

    public double SessionAnswerFontSize
    {
        get => _sessionAnswerFontSize;
        // Uses the same normalization as SessionOpacity: NaN or infinity falls back to the default
        // answer text size, and finite values are clamped to the minimum and maximum font sizes.
        set => SetProperty(
            ref _sessionAnswerFontSize,
            double.IsNaN(value) || double.IsInfinity(value)
                ? DefaultSessionWindowPreferences().AnswerTextSize
                : Math.Clamp(value, MinimumSessionAnswerFontSize, MaximumSessionAnswerFontSize));
    }

    public bool SessionAlwaysOnTop
    {
        get => _sessionAlwaysOnTop;
        set => SetProperty(ref _sessionAlwaysOnTop, value);
    }

    public bool LiveSessionPrivacyEnabled
    {
        get => _liveSessionPrivacyEnabled;
        set
        {
            // During a live session this returns before SetProperty, so the stored flag and the
            // saved configuration stay unchanged and only the status message reports the lock.
            if (IsLiveSessionMode)
            {
                LiveSessionPrivacyStatus = "Privacy setting is locked for the active session.";
                return;
            }

            // The configuration is saved only on a real change. Assigning the same value again
            // writes nothing.
            if (SetProperty(ref _liveSessionPrivacyEnabled, value))
            {
                OnPropertyChanged(nameof(LiveSessionPrivacyStateText));
                OnPropertyChanged(nameof(LiveSessionPrivacySupportingText));
                SaveRuntimeConfiguration();
            }
        }
    }

    public bool IsLiveSessionPrivacyEditable => !IsLiveSessionMode;

    public string LiveSessionPrivacyStateText => LiveSessionPrivacyEnabled ? "Privacy On" : "Privacy Off";

    public string LiveSessionPrivacySupportingText =>
        IsLiveSessionMode
            ? "Locked for this active session. Changes apply before the next session."
            : "Excludes the Live Session window from supported Windows screen capture. Some capture methods may still record it.";

    public bool ShowDeveloperDiagnostics
    {
        get => _showDeveloperDiagnostics;
        set
        {
            if (!SetProperty(ref _showDeveloperDiagnostics, value))
            {
                return;
            }

            // The Contains check keeps repeated enabling from adding a second "Diagnostics" entry
            // to NavigationAreas.
            if (value)
            {
                if (!NavigationAreas.Contains("Diagnostics"))
                {
                    NavigationAreas.Add("Diagnostics");
                }
            }
            else
            {
                // The selection moves to "Meeting" before the entry is removed, so
                // SelectedNavigationArea is not left naming an area that is no longer listed.
                if (IsDiagnosticsArea)
                {
                    SelectedNavigationArea = "Meeting";
                }

                NavigationAreas.Remove("Diagnostics");
            }

            // The configuration is saved in both directions, but only after SetProperty reported a
            // change.
            SaveRuntimeConfiguration();
        }
    }

    public string LiveSessionPrivacyStatus
    {
        get => _liveSessionPrivacyStatus;
        private set
        {
            if (SetProperty(ref _liveSessionPrivacyStatus, value))
            {
                OnPropertyChanged(nameof(LiveSessionPrivacyStatusBrush));
            }
        }
    }

    /// <summary>
    /// The brush is green only on an exact match with "Capture protection active". Any other
    /// status, including the lock message from LiveSessionPrivacyEnabled, shows gold.
    /// </summary>
    public Brush LiveSessionPrivacyStatusBrush => LiveSessionPrivacyStatus == "Capture protection active"
        ? Brushes.LightGreen
        : Brushes.Gold;

    public string PrivacyDiagnostics
    {
        get => _privacyDiagnostics;
        private set => SetProperty(ref _privacyDiagnostics, value);
    }

    /// <summary>
    /// Without a scenario runner, this reports false and the started count reports 0.
    /// </summary>
    public bool IsScenarioRunnerActive => _scenarioRunner?.IsRunning ?? false;

    public int ScenarioRunnerStartedCount => _scenarioRunner?.StartedRunCount ?? 0;

    public MeetingProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // Side effects run only on a real change and only after _initialized is set. Before
            // that, a selection is stored without refreshing, notifying readiness or saving. The
            // two refresh tasks are started and not awaited.
            if (SetProperty(ref _selectedProfile, value))
            {
                if (_initialized)
                {
                    if (IsProfileDeletionConfirmationVisible)
                    {
                        // An open profile-deletion confirmation is cancelled, so the dialog does
                        // not stay open while a different profile is selected.
                        CancelProfileDeletion();
                    }

                    _ = RefreshPersonalContextAsync();
                    _ = RefreshPreparedAnswersAsync();
                    NotifyReadinessChanged();
                    OnPropertyChanged(nameof(SelectedProfileSummary));
                    SaveRuntimeConfiguration();
                }
            }

            // After SetProperty this normally holds whether or not the value changed. As a result,
            // reassigning the same profile still rebuilds the active-profile options and
            // re-announces the derived properties, unless a call above replaced the selection
            // first.
            if (_selectedProfile == value)
            {
                RefreshActiveProfileOptions();
                OnPropertyChanged(nameof(HasSelectedProfile));
                OnPropertyChanged(nameof(HasNoSelectedProfile));
                OnPropertyChanged(nameof(SelectedProfileId));
                OnPropertyChanged(nameof(SelectedProfileDashboardTitle));
                OnPropertyChanged(nameof(MeetingPreparationDashboardItems));
            }
        }
    }

    public string? SelectedProfileId
    {
        get => SelectedProfile?.Id;
        // A blank id clears the selection. An id with no match in Profiles also yields null from
        // FirstOrDefault, so assigning an unknown id such as "missing" clears the selection as
        // well.
        set => SelectedProfile = string.IsNullOrWhiteSpace(value) ? null : Profiles.FirstOrDefault(profile => profile.Id == value);
    }

    public ProfileSelectionOption? SelectedActiveProfileOption
    {
        get => _selectedActiveProfileOption;
        set
        {
            // While _isRefreshingProfileSelector is set, the option is stored but not pushed into
            // SelectedProfile. This keeps a selector rebuild from changing the active profile.
            if (!SetProperty(ref _selectedActiveProfileOption, value) || _isRefreshingProfileSelector)
            {
                return;
            }

            // An option with a blank ProfileId means no profile. Whatever results is also copied
            // to SelectedProfileForManagement, so both selections stay in step.
            SelectedProfile = string.IsNullOrWhiteSpace(value?.ProfileId)
                ? null
                : Profiles.FirstOrDefault(profile => profile.Id == value.ProfileId);
            SelectedProfileForManagement = SelectedProfile;
        }
    }

    public bool HasSelectedProfile => SelectedProfile is not null;

    public bool HasNoSelectedProfile => SelectedProfile is null;

    public bool HasProfiles => Profiles.Count > 0;

    public bool HasNoProfiles => Profiles.Count == 0;

    public string SelectedProfileDashboardTitle => SelectedProfile?.DisplayName ?? "No interview profile selected";

    public MeetingProfile? SelectedProfileForManagement
    {
        get => _selectedProfileForManagement;
        set
        {
            // All of the following runs only on a real change. A confirmation belonging to the
            // previous profile is cancelled first.
            if (SetProperty(ref _selectedProfileForManagement, value))
            {
                if (IsProfileDeletionConfirmationVisible)
                {
                    CancelProfileDeletion();
                }

                OnPropertyChanged(nameof(SelectedProfileSummary));
                OnPropertyChanged(nameof(HasSelectedProfileForManagement));
                OnPropertyChanged(nameof(ProfileDocumentPreparationSummary));
                // This writes the backing field directly instead of using the setter, so switching
                // profiles shows that profile's preference without calling
                // SaveSelectedProfileAnswerLengthAsync. A null profile shows "Standard".
                _selectedProfileAnswerLengthPreference = value?.AnswerLengthPreference ?? "Standard";
                OnPropertyChanged(nameof(SelectedProfileAnswerLengthPreference));
                OnPropertyChanged(nameof(SelectedProfileAnswerLengthDescription));
                OnPropertyChanged(nameof(SelectedProfileAnswerLengthTarget));
            }
        }
    }

    public bool HasSelectedProfileForManagement => SelectedProfileForManagement is not null;

    public string SelectedProfileAnswerLengthPreference
    {
        get => _selectedProfileAnswerLengthPreference;
        set
        {
            // A change made while no profile is selected for management is stored and shown, but
            // it is not saved anywhere.
            if (!SetProperty(ref _selectedProfileAnswerLengthPreference, value) || SelectedProfileForManagement is null)
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedProfileAnswerLengthDescription));
            OnPropertyChanged(nameof(SelectedProfileAnswerLengthTarget));
            // The save is started and not awaited. It receives the profile that is selected at
            // this moment, so a later selection change does not redirect it.
            _ = SaveSelectedProfileAnswerLengthAsync(SelectedProfileForManagement, value);
        }
    }

    public string SelectedProfileAnswerLengthDescription => AnswerLengthDetails(SelectedProfileAnswerLengthPreference).Description;

    public string SelectedProfileAnswerLengthTarget => AnswerLengthDetails(SelectedProfileAnswerLengthPreference).Target;

    /// <summary>
    /// The "no documents" text appears only when both the job description and the submitted resume
    /// file name are blank. Either one alone counts as attached documents.
    /// </summary>
    public string ProfileDocumentPreparationSummary =>
        SelectedProfileForManagement is null
            ? string.Empty
            : string.IsNullOrWhiteSpace(SelectedProfileForManagement.JobDescription) &&
              string.IsNullOrWhiteSpace(SelectedProfileForManagement.SubmittedResumeFileName)
                ? "No documents imported yet. Add a resume or job description to improve interview preparation."
                : "Documents are attached to this interview preparation. Import additional information or review extracted context as needed.";

    public bool IsProfileDeletionConfirmationVisible
    {
        get => _isProfileDeletionConfirmationVisible;
        private set
        {
            if (SetProperty(ref _isProfileDeletionConfirmationVisible, value))
            {
                // The null-conditional call means a change made while
                // ConfirmProfileDeletionCommand is unassigned only updates the flag.
                ConfirmProfileDeletionCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsDeletingProfile
    {
        get => _isDeletingProfile;
        private set => SetProperty(ref _isDeletingProfile, value);
    }

    public string ProfileDeletionStatus
    {
        get => _profileDeletionStatus;
        private set => SetProperty(ref _profileDeletionStatus, value);
    }

    /// <summary>
    /// Builds four lines: the name, the evaluator's readiness detail, job description "Missing" or
    /// "Ready", and the resume file name or "Missing". For example, a profile with a job
    /// description but no resume shows "Ready" and then "Missing".
    /// </summary>
    public string SelectedProfileSummary => SelectedProfileForManagement is null
        ? "Select an interview profile to review its job-specific details."
        : $"{SelectedProfileForManagement.DisplayName}{Environment.NewLine}Readiness: {_profileReadinessEvaluator.Evaluate(SelectedProfileForManagement).Detail}{Environment.NewLine}Job description: {(string.IsNullOrWhiteSpace(SelectedProfileForManagement.JobDescription) ? "Missing" : "Ready")}{Environment.NewLine}Submitted resume: {(string.IsNullOrWhiteSpace(SelectedProfileForManagement.SubmittedResumeFileName) ? "Missing" : SelectedProfileForManagement.SubmittedResumeFileName)}";

    public bool HasImportOriginProfile => !string.IsNullOrWhiteSpace(_importOriginProfileId);

    /// <summary>
    /// Clearing the origin means a general Imports visit offers no return to a profile.
    /// </summary>
    private void OpenImports()
    {
        _importOriginProfileId = null;
        OnPropertyChanged(nameof(HasImportOriginProfile));
        SelectedNavigationArea = "Imports";
    }

    /// <summary>
    /// The origin is cleared first and is set again only when a management profile exists. That
    /// profile also becomes the active profile. The import scope and the area change apply even
    /// when no profile is selected.
    /// </summary>
    private void OpenSelectedProfileImports()
    {
        _importOriginProfileId = null;
        if (SelectedProfileForManagement is not null)
        {
            SelectedProfile = SelectedProfileForManagement;
            _importOriginProfileId = SelectedProfileForManagement.Id;
        }

        OnPropertyChanged(nameof(HasImportOriginProfile));
        SelectedContextImportScope = "Selected interview profile";
        SelectedNavigationArea = "Imports";
    }

    private void ReturnToImportOriginProfile()
    {
        // The profile is looked up before the id is cleared. If no profile matches any more, for
        // example after a deletion, the selection is left alone, but navigation still returns to
        // "Interview Profiles".
        var profile = Profiles.FirstOrDefault(item => item.Id == _importOriginProfileId);
        _importOriginProfileId = null;
        OnPropertyChanged(nameof(HasImportOriginProfile));
        if (profile is not null)
        {
            SelectedProfile = profile;
            SelectedProfileForManagement = profile;
        }

        SelectedNavigationArea = "Interview Profiles";
    }

    public string SelectedSimulationMode
    {
        get => _selectedSimulationMode;
        set
        {
            if (SetProperty(ref _selectedSimulationMode, value))
            {
                // Only the exact string "Manual" turns on manual mode. IsLiveMode is computed from
                // the same string, so "Live" and "Manual" are exclusive, and any other value
                // leaves both off.
                IsManualMode = value == "Manual";
                OnPropertyChanged(nameof(IsLiveMode));
                OnPropertyChanged(nameof(IsManualDiagnosticsVisible));
                NotifyReadinessChanged();
                // Interlocked.Increment returns the new count, so two quick selections receive
                // consecutive numbers, n+1 and then n+2. Each number is handed to the apply task
                // together with its mode.
                var requestVersion = Interlocked.Increment(ref _modeRequestVersion);
                TrackLifecycleTask(ApplySimulationModeSelectionAsync(value, requestVersion));
            }
        }
    }

    public string SelectedNavigationArea
    {
        get => _selectedNavigationArea;
        set
        {
            // An unchanged area returns early, so the refreshes below run only when the area is
            // entered, not when it is reselected.
            if (!SetProperty(ref _selectedNavigationArea, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsMeetingArea));
            OnPropertyChanged(nameof(IsHistoryArea));
            OnPropertyChanged(nameof(IsNonMeetingArea));
            OnPropertyChanged(nameof(IsInterviewProfilesArea));
            OnPropertyChanged(nameof(IsPersonalContextArea));
            OnPropertyChanged(nameof(IsPreparedAnswersArea));
            OnPropertyChanged(nameof(IsImportsArea));
            OnPropertyChanged(nameof(IsSettingsArea));
            OnPropertyChanged(nameof(IsDiagnosticsArea));
            OnPropertyChanged(nameof(IsContextWorkspaceArea));
            OnPropertyChanged(nameof(IsManualDiagnosticsVisible));
            OnPropertyChanged(nameof(NavigationHeading));
            // Entering History or Prepared Q&A reloads that data. The tasks are not awaited, so
            // the view can show the old data until they finish.
            if (IsHistoryArea)
            {
                _ = RefreshMeetingHistoryAsync();
            }

            if (IsPreparedAnswersArea)
            {
                _ = RefreshPreparedAnswersAsync();
            }
        }
    }

    public bool IsMeetingArea => SelectedNavigationArea == "Meeting";

    public bool IsHistoryArea => SelectedNavigationArea == "Interview History";

    public bool IsInterviewProfilesArea => SelectedNavigationArea == "Interview Profiles";

    public bool IsNonMeetingArea => !IsMeetingArea;

    public bool IsPersonalContextArea => SelectedNavigationArea == "Personal Context";

    public bool IsPreparedAnswersArea => SelectedNavigationArea == "Prepared Q&A";

    public bool IsImportsArea => SelectedNavigationArea == "Imports";

    public bool IsSettingsArea => SelectedNavigationArea == "Settings";

    public bool IsDiagnosticsArea => SelectedNavigationArea == "Diagnostics";

    /// <summary>
    /// Personal Context and Imports share one workspace, so this flag is true for both areas.
    /// </summary>
    public bool IsContextWorkspaceArea => IsPersonalContextArea || IsImportsArea;

    public bool SaveMeetingHistory
    {
        get => _saveMeetingHistory;
        set
        {
            if (SetProperty(ref _saveMeetingHistory, value))
            {
                // The history preference is persisted only when it actually flips.
                SaveRuntimeConfiguration();
            }
        }
    }

    public string HistoryStatus
    {
        get => _historyStatus;
        private set => SetProperty(ref _historyStatus, value);
    }

    public MeetingHistorySession? SelectedMeetingHistorySession
    {
        get => _selectedHistorySession;
        set
        {
            // The null checks below and the load that is not awaited run only on a real change. A
            // null selection also starts the load.
            if (!SetProperty(ref _selectedHistorySession, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelectedMeetingHistorySession));
            OnPropertyChanged(nameof(HasNoSelectedMeetingHistorySession));
            _ = LoadSelectedMeetingHistoryAsync();
        }
    }

    public bool HasMeetingHistorySessions => MeetingHistorySessions.Count > 0;

    public bool HasNoMeetingHistorySessions => MeetingHistorySessions.Count == 0;

    public bool HasSelectedMeetingHistorySession => SelectedMeetingHistorySession is not null;

    public bool HasNoSelectedMeetingHistorySession => SelectedMeetingHistorySession is null;

    public bool IsHistoryDeleteConfirmationVisible
    {
        get => _historyDeleteConfirmationVisible;
        private set => SetProperty(ref _historyDeleteConfirmationVisible, value);
    }

    /// <summary>
    /// Reads _deleteAllHistoryConfirmationVisible directly. Nothing in this part raises a
    /// notification for it.
    /// </summary>
    public bool IsDeletingAllMeetingHistory => _deleteAllHistoryConfirmationVisible;

    /// <summary>
    /// Both the navigation setter and the mode setter re-announce this flag, because it depends on
    /// both values.
    /// </summary>
    public bool IsManualDiagnosticsVisible => IsDiagnosticsArea && IsManualMode;

    /// <summary>
    /// An unknown area string falls back to the "Meeting" heading.
    /// </summary>
    public string NavigationHeading => SelectedNavigationArea switch
    {
        "Meeting" => "Meeting",
        "Interview Profiles" => "Interview Profiles",
        "Personal Context" => "Personal Context Library",
        "Prepared Q&A" => "Prepared Q&A",
        "Imports" => "Context Imports",
        "Interview History" => "Interview History",
        "Settings" => "Settings",
        "Diagnostics" => "Diagnostics",
        _ => "Meeting"
    };

    public bool IsCreatingProfile
    {
        get => _isCreatingProfile;
        private set => SetProperty(ref _isCreatingProfile, value);
    }

    public InterviewProfileStep ProfileCreationStep
    {
        get => _profileCreationStep;
        private set
        {
            // Every step-derived property is re-announced, so the wizard's number, title, button
            // label and step panels switch together.
            if (SetProperty(ref _profileCreationStep, value))
            {
                OnPropertyChanged(nameof(ProfileCreationStepNumber));
                OnPropertyChanged(nameof(ProfileCreationStepTitle));
                OnPropertyChanged(nameof(ProfileCreationNextLabel));
                OnPropertyChanged(nameof(IsProfileDetailsStep));
                OnPropertyChanged(nameof(IsProfileJobDescriptionStep));
                OnPropertyChanged(nameof(IsProfileResumeStep));
                OnPropertyChanged(nameof(IsProfileAnalyzeStep));
                OnPropertyChanged(nameof(IsProfileReviewStep));
                OnPropertyChanged(nameof(IsProfilePreferencesStep));
                OnPropertyChanged(nameof(IsProfileReadyStep));
            }
        }
    }

    /// <summary>
    /// The numbers follow this mapping, with Resume as 2 and JobDescription as 3. Complete and any
    /// other step map to 7.
    /// </summary>
    public int ProfileCreationStepNumber => ProfileCreationStep switch
    {
        InterviewProfileStep.CompanyRole => 1,
        InterviewProfileStep.Resume => 2,
        InterviewProfileStep.JobDescription => 3,
        InterviewProfileStep.Analysis => 4,
        InterviewProfileStep.Review => 5,
        InterviewProfileStep.AnswerLength => 6,
        _ => 7
    };

    public string ProfileCreationStepTitle => ProfileCreationStep switch
    {
        InterviewProfileStep.CompanyRole => "Interview details",
        InterviewProfileStep.JobDescription => "Add job description (optional)",
        InterviewProfileStep.Resume => "Add resume (optional)",
        InterviewProfileStep.Analysis => "Extract context (optional)",
        InterviewProfileStep.Review => "Review extracted information",
        InterviewProfileStep.AnswerLength => "Answer preferences",
        _ => "Profile ready"
    };

    /// <summary>
    /// The button reads "Analyze" only on the Analysis step and "Create Profile" only on Complete.
    /// Every other step reads "Next".
    /// </summary>
    public string ProfileCreationNextLabel => ProfileCreationStep switch
    {
        InterviewProfileStep.Analysis => "Analyze",
        InterviewProfileStep.Complete => "Create Profile",
        _ => "Next"
    };

    public string ProfileCreationStatus
    {
        get => _profileCreationStatus;
        private set => SetProperty(ref _profileCreationStatus, value);
    }

    public string ProfileSetupCompletionMessage
    {
        get => _profileSetupCompletionMessage;
        private set => SetProperty(ref _profileSetupCompletionMessage, value);
    }

    public string DraftCompany
    {
        get => _draftCompany;
        set
        {
            if (SetProperty(ref _draftCompany, value))
            {
                OnPropertyChanged(nameof(DraftProfileSummary));
            }
        }
    }

    public string DraftRole
    {
        get => _draftRole;
        set
        {
            if (SetProperty(ref _draftRole, value))
            {
                OnPropertyChanged(nameof(DraftProfileSummary));
            }
        }
    }

    public string DraftJobDescription
    {
        get => _draftJobDescription;
        set
        {
            if (SetProperty(ref _draftJobDescription, value))
            {
                // Editing the job description clears _lastProfileExtractionFingerprint, so the
                // changed text no longer matches the record of the last extraction.
                _lastProfileExtractionFingerprint = string.Empty;
                OnPropertyChanged(nameof(DraftProfileSummary));
            }
        }
    }

    public string DraftAnswerLengthPreference
    {
        get => _draftAnswerLengthPreference;
        set
        {
            if (!SetProperty(ref _draftAnswerLengthPreference, value))
            {
                return;
            }

            OnPropertyChanged(nameof(DraftProfileSummary));
            OnPropertyChanged(nameof(DraftAnswerLengthDescription));
            OnPropertyChanged(nameof(DraftAnswerLengthTarget));
        }
    }

    public string DraftAnswerLengthDescription => AnswerLengthDetails(DraftAnswerLengthPreference).Description;

    public string DraftAnswerLengthTarget => AnswerLengthDetails(DraftAnswerLengthPreference).Target;

    /// <summary>
    /// Only the file name is shown. For example, a path ending in "resumes\cv.pdf" displays
    /// "cv.pdf".
    /// </summary>
    public string DraftSubmittedResumeFileName => string.IsNullOrWhiteSpace(_draftResumeFilePath)
        ? "No submitted resume selected."
        : Path.GetFileName(_draftResumeFilePath);

    public string DraftJobDescriptionFileName => string.IsNullOrWhiteSpace(_draftJobDescriptionFilePath)
        ? "No job description file selected."
        : Path.GetFileName(_draftJobDescriptionFilePath);

    public bool IsProfileDetailsStep => ProfileCreationStep == InterviewProfileStep.CompanyRole;

    public bool IsProfileJobDescriptionStep => ProfileCreationStep == InterviewProfileStep.JobDescription;

    public bool IsProfileResumeStep => ProfileCreationStep == InterviewProfileStep.Resume;

    public bool IsProfileAnalyzeStep => ProfileCreationStep == InterviewProfileStep.Analysis;

    public bool IsProfileReviewStep => ProfileCreationStep == InterviewProfileStep.Review;

    public bool IsProfilePreferencesStep => ProfileCreationStep == InterviewProfileStep.AnswerLength;

    public bool IsProfileReadyStep => ProfileCreationStep == InterviewProfileStep.Complete;

    /// <summary>
    /// Company and role are joined by an em dash even when either is empty. The resume line uses
    /// the file name of the draft path, not the full path.
    /// </summary>
    public string DraftProfileSummary => $"{DraftCompany} — {DraftRole}{Environment.NewLine}Job description: {(string.IsNullOrWhiteSpace(DraftJobDescription) ? "Missing" : "Ready")}{Environment.NewLine}Submitted resume: {(string.IsNullOrWhiteSpace(_draftResumeFilePath) ? "Missing" : Path.GetFileName(_draftResumeFilePath))}{Environment.NewLine}Answer length: {DraftAnswerLengthPreference}";

    public bool IsManualMode
    {
        get => _isManualMode;
        private set => SetProperty(ref _isManualMode, value);
    }

    /// <summary>
    /// Computed from SelectedSimulationMode on each read and re-announced by that setter.
    /// </summary>
    public bool IsLiveMode => SelectedSimulationMode == "Live";

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string ProfileStatus
    {
        get => _profileStatus;
        private set => SetProperty(ref _profileStatus, value);
    }

    public string RemoteStatus
    {
        get => _remoteStatus;
        private set => SetProperty(ref _remoteStatus, value);
    }

    public string MicrophoneStatus
    {
        get => _microphoneStatus;
        private set => SetProperty(ref _microphoneStatus, value);
    }

    public string NextStatus
    {
        get => _nextStatus;
        private set => SetProperty(ref _nextStatus, value);
    }

    public string QuestionText
    {
        get => _questionText;
        private set => SetProperty(ref _questionText, value);
    }

    public string Metadata
    {
        get => _metadata;
        private set => SetProperty(ref _metadata, value);
    }

    public string AnswerText
    {
        get => _answerText;
        private set => SetProperty(ref _answerText, value);
    }

    public string DiagnosticsText
    {
        get => _diagnosticsText;
        private set => SetProperty(ref _diagnosticsText, value);
    }

    public string UpdateCheckDiagnostics
    {
        get => _updateCheckDiagnostics;
        set => SetProperty(ref _updateCheckDiagnostics, value);
    }

    public string EstimatedSpeakingTime
    {
        get => _estimatedSpeakingTime;
        private set => SetProperty(ref _estimatedSpeakingTime, value);
    }

    public AudioEndpointDevice? SelectedMeetingAudioDevice
    {
        get => _selectedMeetingAudioDevice;
        set
        {
            if (SetProperty(ref _selectedMeetingAudioDevice, value))
            {
                // A device change updates the display text, persists the choice and re-evaluates
                // readiness, but only when the device actually changed.
                OnPropertyChanged(nameof(SelectedMeetingAudioDeviceDisplay));
                SaveRuntimeConfiguration();
                NotifyReadinessChanged();
            }
        }
    }
}
