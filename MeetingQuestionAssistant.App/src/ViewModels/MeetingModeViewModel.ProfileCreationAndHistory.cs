/*
 * Runs the interview-profile part of the meeting view model: deleting a profile, a guided wizard
 * (company and role, resume, job description, context extraction, candidate review, answer length,
 * completion) and saving a profile's answer length. It also switches simulation modes under
 * _lifecycleGate, tears down the engine and scenario runner, and records meeting history.
 * ProfileCreationNextAsync drives the wizard, calling AnalyzeProfileDraftAsync on the Analysis
 * step and CompleteProfileCreationAsync on the Complete step, with _profileDraft, the extraction
 * version counter, the cancellation source and the fingerprint as shared state. History runs from
 * BeginMeetingHistoryAsync, through snapshots queued on each engine state change, to
 * FinalizeMeetingHistoryAsync, which awaits the _historyWriteTail chain so every queued write
 * lands before the session is closed.
 */
using System.IO;
using System.Windows;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Microsoft.Extensions.Logging;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    /// <summary>Confirms permanent deletion of the selected non-active interview profile and its scoped data.</summary>
    public async Task DeleteSelectedProfileAsync()
    {
        // The profile is copied to a local so the code after the await works on the same object.
        // The guard needs the confirmation to be showing and no deletion already running, so
        // repeat clicks during the await return here.
        var profile = SelectedProfileForManagement;
        if (profile is null || !IsProfileDeletionConfirmationVisible || IsDeletingProfile)
        {
            return;
        }

        // Deletion is refused while an engine exists or live mode is on. The confirmation is
        // hidden, so the user has to open it again after the meeting ends.
        if (_engine is not null || IsLiveSessionMode)
        {
            IsProfileDeletionConfirmationVisible = false;
            ProfileDeletionStatus = "End the active meeting before deleting an interview profile.";
            return;
        }

        // Set before the await so a second call stops at the guard above; the finally block always
        // clears it.
        IsDeletingProfile = true;

        try
        {
            // The store is changed first and the in-memory list only after it succeeds, so a
            // failed or cancelled delete leaves Profiles as it was.
            await _dataStore.DeleteInterviewProfileAsync(profile.Id);
            Profiles.Remove(profile);
            SelectedProfileForManagement = null;

            // If the deleted profile was also the profile in use, its context entries, editor and
            // import candidates are cleared so none of its data stays on screen.
            if (SelectedProfile?.Id == profile.Id)
            {
                SelectedProfile = null;
                PersonalContextEntries.Clear();
                ClearPersonalContextEditor();
                ContextImportCandidates.Clear();
            }

            RefreshActiveProfileOptions();
            IsProfileDeletionConfirmationVisible = false;
            ProfileDeletionStatus = $"Deleted {profile.DisplayName} and its job-specific data.";
            // Computed after the possible reset above, so it reads "none selected" when the
            // deleted profile was the one in use.
            ProfileStatus = SelectedProfile is null ? "Profile: none selected" : $"Profile: {SelectedProfile.Name}";
            NotifyReadinessChanged();
            OnPropertyChanged(nameof(SelectedProfileSummary));
        }
        catch (OperationCanceledException)
        {
            ProfileDeletionStatus = "Profile deletion was cancelled. The profile was not removed.";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Deleting interview profile {ProfileId} failed.", profile.Id);
            ProfileDeletionStatus = "Helper Bot could not delete this interview profile. Please try again.";
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the confirm command can be used
            // again once the attempt is over.
            IsDeletingProfile = false;
            ConfirmProfileDeletionCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Returns to the previous guided profile step while preserving the current draft.</summary>
    public void ProfileCreationBack()
    {
        // Back does nothing outside the wizard or on the first step. Draft fields are not touched,
        // so going from JobDescription back to Resume keeps the typed job description.
        if (!IsCreatingProfile || ProfileCreationStep == InterviewProfileStep.CompanyRole)
        {
            return;
        }

        // Each step maps to the one before it; any unlisted value falls back to CompanyRole.
        ProfileCreationStep = ProfileCreationStep switch
        {
            InterviewProfileStep.Resume => InterviewProfileStep.CompanyRole,
            InterviewProfileStep.JobDescription => InterviewProfileStep.Resume,
            InterviewProfileStep.Analysis => InterviewProfileStep.JobDescription,
            InterviewProfileStep.Review => InterviewProfileStep.Analysis,
            InterviewProfileStep.AnswerLength => InterviewProfileStep.Review,
            InterviewProfileStep.Complete => InterviewProfileStep.AnswerLength,
            _ => InterviewProfileStep.CompanyRole
        };

        ProfileCreationStatus = "Review this step, then continue.";
    }

    /// <summary>Cancels profile creation without saving the draft, job description, resume, or approved items.</summary>
    public void CancelProfileCreation()
    {
        // Cancelling the token and bumping the version together make any extraction still running
        // fail the version check in AnalyzeProfileDraftAsync, so it cannot fill the candidate list
        // after the wizard closes.
        _profileExtractionCancellation?.Cancel();
        Interlocked.Increment(ref _profileExtractionVersion);
        // With the draft null, ProfileCreationNextAsync and AnalyzeProfileDraftAsync return at
        // once until a new draft is created.
        _profileDraft = null;
        IsCreatingProfile = false;
        ContextImportCandidates.Clear();
        ProfileCreationStatus = "Profile creation cancelled. No profile or approved context was saved.";
    }

    /// <summary>Lets the user select the resume associated with the position being prepared.</summary>
    public void SelectSubmittedResume()
    {
        // Only the path is recorded here; the resume is read later, during analysis.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select the resume you submitted for this position",
            Filter = "Resume files (*.pdf;*.docx)|*.pdf;*.docx|PDF files (*.pdf)|*.pdf|Word documents (*.docx)|*.docx",
            Multiselect = false,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _draftResumeFilePath = dialog.FileName;
        // Clearing the fingerprint makes the next Analysis step extract again even when the same
        // path is chosen, because the fingerprint holds the path and not the file's contents.
        _lastProfileExtractionFingerprint = string.Empty;
        OnPropertyChanged(nameof(DraftSubmittedResumeFileName));
        OnPropertyChanged(nameof(DraftProfileSummary));
        ProfileCreationStatus = $"Selected {Path.GetFileName(_draftResumeFilePath)} for this interview profile.";
    }

    /// <summary>Lets the user select or refresh the job description associated with the interview profile.</summary>
    public async Task SelectJobDescriptionAsync()
    {
        // Without an extractor the method returns before any dialog is shown.
        if (_documentTextExtractor is null)
        {
            ProfileCreationStatus = "Document import is unavailable in this host.";
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select the job description for this interview",
            Filter = "Job description files (*.pdf;*.docx)|*.pdf;*.docx|PDF files (*.pdf)|*.pdf|Word documents (*.docx)|*.docx",
            Multiselect = false,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The job description is read at once, unlike the resume. On failure the earlier path and
        // text are kept and only the error is shown.
        DocumentTextExtractionResult extraction = await _documentTextExtractor.ExtractAsync(dialog.FileName);
        if (!extraction.IsSuccess)
        {
            ProfileCreationStatus = extraction.ErrorMessage;
            return;
        }

        _draftJobDescriptionFilePath = dialog.FileName;
        // Replaces whatever job description text was there before, whether typed or loaded.
        DraftJobDescription = extraction.Text;
        OnPropertyChanged(nameof(DraftJobDescriptionFileName));
        ProfileCreationStatus = $"Loaded {extraction.FileName}. You can review or edit the extracted text.";
    }

    /// <summary>Advances the guided profile creation flow.</summary>
    public async Task ProfileCreationNextAsync()
    {
        // Without a draft there is nothing to advance or save.
        if (!IsCreatingProfile || _profileDraft is null)
        {
            return;
        }

        // On the last step Next saves the profile instead of moving on; if readiness fails, the
        // wizard stays on Complete.
        if (ProfileCreationStep == InterviewProfileStep.Complete)
        {
            await CompleteProfileCreationAsync();
            return;
        }

        // Only the first step checks input. Company is checked before Role, so only the first
        // missing field is reported.
        if (ProfileCreationStep == InterviewProfileStep.CompanyRole)
        {
            if (string.IsNullOrWhiteSpace(DraftCompany))
            {
                ProfileCreationStatus = "Company is required.";
                return;
            }

            if (string.IsNullOrWhiteSpace(DraftRole))
            {
                ProfileCreationStatus = "Position / Role is required.";
                return;
            }
        }
        else if (ProfileCreationStep == InterviewProfileStep.Analysis &&
            !await AnalyzeProfileDraftAsync())
        {
            // The Analysis step moves forward only when analysis returns true; on false the step
            // stays and the status already set by the analysis remains.
            return;
        }

        // Each step maps to the next. The default arm covers AnswerLength, which moves to
        // Complete.
        ProfileCreationStep = ProfileCreationStep switch
        {
            InterviewProfileStep.CompanyRole => InterviewProfileStep.Resume,
            InterviewProfileStep.Resume => InterviewProfileStep.JobDescription,
            InterviewProfileStep.JobDescription => InterviewProfileStep.Analysis,
            InterviewProfileStep.Analysis => InterviewProfileStep.Review,
            InterviewProfileStep.Review => InterviewProfileStep.AnswerLength,
            _ => InterviewProfileStep.Complete
        };
        // The message is chosen for the step just entered; the Review text depends on whether
        // analysis produced any candidates.
        ProfileCreationStatus = ProfileCreationStep switch
        {
            InterviewProfileStep.JobDescription => "Upload or paste the job description, or continue without one.",
            InterviewProfileStep.Resume => "Add the resume you plan to use for this interview, or continue without one.",
            InterviewProfileStep.Analysis => "Extract useful context from the documents you added, or continue if none were supplied.",
            InterviewProfileStep.Review => ContextImportCandidates.Count == 0
                ? "No extracted items need review."
                : "Review the extracted items. Approve only facts you want available for this profile.",
            InterviewProfileStep.AnswerLength => "Choose how long your spoken answers should be.",
            _ => "Review the preparation summary, then create this profile."
        };
        OnPropertyChanged(nameof(DraftProfileSummary));
    }

    /// <summary>
    /// Returns true when the wizard may leave the Analysis step. Every success path copies the
    /// trimmed Company and Role into the draft, because completion saves from the draft and not
    /// from the editor fields.
    /// </summary>
    private async Task<bool> AnalyzeProfileDraftAsync()
    {
        if (_profileDraft is null)
        {
            return false;
        }

        bool hasJobDescription = !string.IsNullOrWhiteSpace(DraftJobDescription);
        bool hasResume = !string.IsNullOrWhiteSpace(_draftResumeFilePath);
        // With neither document there is nothing to extract. Stale candidates are cleared, and the
        // draft's job-description and resume fields keep whatever they held before.
        if (!hasJobDescription && !hasResume)
        {
            ContextImportCandidates.Clear();
            _profileDraft = _profileDraft with
            {
                Company = DraftCompany.Trim(),
                Role = DraftRole.Trim()
            };
            ProfileCreationStatus = "No documents were added. You can create the profile now and add context later.";
            return true;
        }

        // The extraction provider is needed for any analysis. The text extractor is needed only
        // when a resume must be read, because job description text is already extracted when it is
        // loaded.
        if (_contextExtractionProvider is null || hasResume && _documentTextExtractor is null)
        {
            ProfileCreationStatus = "Profile analysis is unavailable in this host.";
            return false;
        }

        // The fingerprint is the trimmed job description, a newline, then the resume path. An
        // unchanged fingerprint with candidates present skips a new extraction, which keeps the
        // user's review choices.
        string fingerprint = $"{DraftJobDescription.Trim()}\n{_draftResumeFilePath}";
        if (fingerprint == _lastProfileExtractionFingerprint && ContextImportCandidates.Count > 0)
        {
            // Company and Role may have been edited since that analysis, and later steps save from
            // the draft.
            _profileDraft = _profileDraft with
            {
                Company = DraftCompany.Trim(),
                Role = DraftRole.Trim()
            };
            ProfileCreationStatus = "Existing analysis reused; source content has not changed.";
            return true;
        }

        // Any earlier run is cancelled, and the version captured here lets the check after the
        // awaits detect a newer run or a wizard cancellation.
        _profileExtractionCancellation?.Cancel();
        _profileExtractionCancellation = new CancellationTokenSource();
        CancellationToken token = _profileExtractionCancellation.Token;
        int version = Interlocked.Increment(ref _profileExtractionVersion);

        try
        {
            ConfigureOpenAiProviders();

            DocumentTextExtractionResult? resume = null;
            if (hasResume)
            {
                ProfileCreationStatus = "Reading the submitted resume locally...";
                // The null-forgiving operators rely on hasResume being true and on the earlier
                // check returning when the extractor is null.
                resume = await _documentTextExtractor!.ExtractAsync(_draftResumeFilePath!, token);
                if (!resume.IsSuccess)
                {
                    ProfileCreationStatus = resume.ErrorMessage;
                    return false;
                }
            }

            // The job description is extracted first, then the resume, and the candidates are
            // combined in that order. A failure in either returns false before the visible
            // candidate list is touched.
            var contextImport = new ContextImportService(_dataStore, _contextExtractionProvider);
            ProfileCreationStatus = "Extracting useful interview context...";
            var candidates = new List<CandidatePersonalContextEntry>();

            if (hasJobDescription)
            {
                // The request is scoped to the draft's id as an InterviewProfile item, so the
                // extracted facts belong to the profile that has not been saved yet.
                ContextImportResult jobResult = await contextImport.ExtractCandidatesAsync(
                    new ContextImportRequest(
                        ContextImportSourceKind.JobDescriptionText,
                        DraftJobDescription,
                        $"Job description for {DraftCompany} \u2014 {DraftRole}",
                        _profileDraft.Id,
                        PersonalContextScope.InterviewProfile),
                    token);
                if (!jobResult.IsSuccess)
                {
                    ProfileCreationStatus = jobResult.ErrorMessage;
                    return false;
                }

                candidates.AddRange(jobResult.Candidates);
            }

            if (resume is not null)
            {
                ContextImportResult resumeResult = await contextImport.ExtractCandidatesAsync(
                    new ContextImportRequest(
                        ContextImportSourceKind.ResumeText,
                        resume.Text,
                        $"Submitted resume: {resume.FileName}",
                        _profileDraft.Id,
                        PersonalContextScope.InterviewProfile),
                    token);
                if (!resumeResult.IsSuccess)
                {
                    ProfileCreationStatus = resumeResult.ErrorMessage;
                    return false;
                }

                candidates.AddRange(resumeResult.Candidates);
            }

            // After the awaits, the results are dropped when the token was cancelled, a newer run
            // started, or the wizard was closed; false keeps the step from advancing.
            if (token.IsCancellationRequested || version != _profileExtractionVersion || !IsCreatingProfile)
            {
                return false;
            }

            // The list is replaced outright, so review choices from an earlier run are lost when
            // the sources change.
            ContextImportCandidates.Clear();
            foreach (CandidatePersonalContextEntry candidate in candidates)
            {
                ContextImportCandidates.Add(new ContextImportCandidateViewModel(candidate));
            }

            // With no resume, the three resume fields are stored as empty strings rather than kept
            // from an earlier draft.
            _profileDraft = _profileDraft with
            {
                Company = DraftCompany.Trim(),
                Role = DraftRole.Trim(),
                JobDescription = DraftJobDescription.Trim(),
                SubmittedResumeFileName = resume?.FileName ?? string.Empty,
                SubmittedResumeSourceDescription = resume is null ? string.Empty : $"Submitted resume: {resume.FileName}",
                SubmittedResumeText = resume?.Text ?? string.Empty
            };
            // The fingerprint is stored only after success, so a failed or cancelled run extracts
            // again next time.
            _lastProfileExtractionFingerprint = fingerprint;
            ProfileCreationStatus = $"Created {ContextImportCandidates.Count} pending items for review.";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns quietly, leaving the last progress message in place.
            return false;
        }
    }

    /// <summary>Approves selected draft-profile candidates during guided setup.</summary>
    public void ApproveProfileCandidates()
    {
        // Only selected items that are still Unapproved change, so items already rejected cannot
        // be approved here. Approval exists only in memory until the profile is completed.
        foreach (var candidate in ContextImportCandidates.Where(x => x.IsSelected && x.Candidate.ReviewState == CandidateReviewState.Unapproved))
        {
            candidate.Replace(candidate.Candidate with { ReviewState = CandidateReviewState.Approved });
        }

        ProfileCreationStatus = "Selected items marked for approval when the profile is completed.";
    }

    /// <summary>Rejects selected draft-profile candidates so they are not added to personal context.</summary>
    public void RejectProfileCandidates()
    {
        // Rejected items are never persisted, because completion passes on only Approved items.
        foreach (var candidate in ContextImportCandidates.Where(x => x.IsSelected && x.Candidate.ReviewState == CandidateReviewState.Unapproved))
        {
            candidate.Replace(candidate.Candidate with { ReviewState = CandidateReviewState.Rejected });
        }

        ProfileCreationStatus = "Selected items rejected. They will not be saved.";
    }

    /// <summary>
    /// Saves the draft, persists the approved candidates, then reloads and selects the new profile.
    /// </summary>
    private async Task CompleteProfileCreationAsync()
    {
        if (_profileDraft is null)
        {
            return;
        }

        // The answer length is applied only here, so earlier draft copies never carry it.
        var completedDraft = _profileDraft with { AnswerLengthPreference = DraftAnswerLengthPreference };
        // The readiness check runs on the completed draft; failure shows its detail and saves
        // nothing.
        var readiness = _profileReadinessEvaluator.Evaluate(completedDraft);
        if (!readiness.IsReady)
        {
            ProfileCreationStatus = readiness.Detail;
            return;
        }

        // Going by the argument order in SaveSelectedProfileAnswerLengthAsync, the last three
        // arguments mark this as a guided profile with an empty description that is active.
        await _dataStore.UpsertMeetingProfileAsync(new MeetingProfileUpsert(
            completedDraft.Id,
            completedDraft.Company,
            completedDraft.Role,
            completedDraft.JobDescription,
            completedDraft.SubmittedResumeFileName,
            completedDraft.SubmittedResumeSourceDescription,
            completedDraft.AnswerLengthPreference,
            true,
            string.Empty,
            true));

        // Without a provider the profile is still saved, but no approved candidates are persisted.
        if (_contextExtractionProvider is not null)
        {
            ContextImportService contextImport = new(_dataStore, _contextExtractionProvider);
            foreach (var candidate in ContextImportCandidates.Where(x => x.Candidate.ReviewState == CandidateReviewState.Approved))
            {
                // Candidates approved during review are handed to ApproveAsync reset to Unapproved.
                // Approved in the review list only marks what to persist here.
                await contextImport.ApproveAsync(candidate.Candidate with { ReviewState = CandidateReviewState.Unapproved }, completedDraft.Id);
            }
        }

        // The whole list is reloaded from the store rather than inserted locally, and the new
        // profile is then found by the draft's id.
        var profiles = await _dataStore.ListProfilesAsync();
        Profiles.Clear();
        foreach (var profile in profiles)
        {
            Profiles.Add(profile);
        }

        RefreshActiveProfileOptions();
        SelectedProfile = Profiles.First(profile => profile.Id == completedDraft.Id);
        SelectedProfileForManagement = SelectedProfile;
        IsCreatingProfile = false;
        SelectedNavigationArea = "Meeting";
        ProfileCreationStatus = $"{SelectedProfile.DisplayName} is ready and selected.";
        ProfileSetupCompletionMessage = "Profile created successfully. Review preparation or start your meeting when ready.";
        NotifyReadinessChanged();
    }

    /// <summary>
    /// The selected ids are captured before the await, so each selection is replaced with the
    /// updated record only if it pointed at this profile when the call began.
    /// </summary>
    private async Task SaveSelectedProfileAnswerLengthAsync(MeetingProfile profile, string preference)
    {
        MeetingProfile updated = profile with { AnswerLengthPreference = preference };
        string? selectedProfileId = SelectedProfile?.Id;
        string? selectedManagementProfileId = SelectedProfileForManagement?.Id;

        await _dataStore.UpsertMeetingProfileAsync(new MeetingProfileUpsert(
            updated.Id,
            updated.Company,
            updated.Role,
            updated.JobDescription,
            updated.SubmittedResumeFileName,
            updated.SubmittedResumeSourceDescription,
            updated.AnswerLengthPreference,
            updated.IsGuidedProfile,
            updated.Description,
            updated.IsActive));

        // FindIndex gives -1 when the profile is no longer in the list, and the update is then
        // skipped.
        int index = Profiles.ToList().FindIndex(existing => existing.Id == updated.Id);
        if (index >= 0)
        {
            Profiles[index] = updated;
        }

        if (selectedProfileId == updated.Id)
        {
            SelectedProfile = updated;
        }

        if (selectedManagementProfileId == updated.Id)
        {
            SelectedProfileForManagement = updated;
        }
    }

    /// <summary>
    /// Any value other than Concise or Detailed, including an empty one, gets the balanced text;
    /// for example, "Detailed" gives a 60-90 second target.
    /// </summary>
    private static (string Description, string Target) AnswerLengthDetails(string preference)
    {
        return preference switch
        {
            "Concise" => ("Short answers focused on the key points.", "Target length: 20-30 seconds"),
            "Detailed" => ("Longer answers with more explanation and examples.", "Target length: 60-90 seconds"),
            _ => ("Balanced answers with enough detail for most interview questions.", "Target length: 40-60 seconds (Recommended)")
        };
    }

    /// <summary>Stops guided onboarding and ends the current session when the application closes.</summary>
    public async Task ShutdownAsync()
    {
        // The shutdown flag and the version bump make any pending mode change exit once it gets
        // the gate. The session then ends marked as interrupted.
        _shutdownRequested = true;
        _guidedOnboarding.Cancel();
        IsGuidedOnboardingActive = false;
        Interlocked.Increment(ref _modeRequestVersion);
        await EndSessionCoreAsync("Application shutdown", interrupted: true);
    }

    /// <summary>
    /// Mode changes are serialized by _lifecycleGate. A request whose version is no longer current,
    /// or one arriving after shutdown, does nothing, so only the latest selection applies.
    /// </summary>
    private async Task ApplySimulationModeSelectionAsync(string requestedMode, int requestVersion)
    {
        await _lifecycleGate.WaitAsync();

        try
        {
            if (_shutdownRequested || requestVersion != _modeRequestVersion)
            {
                return;
            }

            // Manual mode stops the timed scenario but keeps the engine running so transcript
            // events can be injected.
            if (requestedMode == "Manual")
            {
                IsManualMode = true;
                if (_scenarioRunner is not null)
                {
                    await _scenarioRunner.CancelAsync();
                }
                Status = _engine is null
                    ? "Manual simulation mode selected. Start Meeting Mode to inject transcript events."
                    : "Manual simulation mode selected. Timed scenario stopped.";
                return;
            }

            // Live settings do not apply to a running engine, so the status asks for a restart.
            if (requestedMode == "Live")
            {
                IsManualMode = false;
                if (_scenarioRunner is not null)
                {
                    await _scenarioRunner.CancelAsync();
                }
                Status = _engine is null
                    ? "Live mode selected. Configure Meeting Audio, Microphone, and Speech Recognition, then Start Meeting."
                    : "Live mode selected. Restart Meeting to apply the live audio and speech-recognition lifecycle.";
                return;
            }

            // Any other value is treated as scenario mode. The runner is cancelled and started
            // again only while an engine exists; otherwise the scenario waits for the meeting to
            // start.
            IsManualMode = false;
            if (_scenarioRunner is not null && _engine is not null)
            {
                await _scenarioRunner.CancelAsync();
                await _scenarioRunner.StartAsync();
                Status = "Listening...";
                _logger.LogInformation("Scenario simulation selected and started.");
            }
            else
            {
                Status = "Scenario mode selected. Start Meeting Mode to run the timed scenario.";
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Changing simulation mode failed.");
            Status = "Changing simulation mode failed.";
        }
        finally
        {
            // Released in finally so an exception in any branch still frees the gate for later
            // lifecycle calls.
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Stores the latest lifecycle task and attaches a continuation that runs only if the task
    /// faults, logging the error and showing it in the status.
    /// </summary>
    private void TrackLifecycleTask(Task task)
    {
        _lastLifecycleTask = task;
        _lastLifecycleFaultObserver = task.ContinueWith(completed =>
        {
            _logger.LogError(completed.Exception, "Lifecycle transition failed.");
            Status = "Lifecycle transition failed.";
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The runner is cancelled before the engine is disposed. The handler is detached before
    /// disposal so no state events reach OnEngineStateChanged from a disposed engine, and the
    /// fields are nulled so later checks see no session.
    /// </summary>
    private async Task StopCurrentSessionNoLockAsync()
    {
        if (_scenarioRunner is not null)
        {
            await _scenarioRunner.CancelAsync();
            _scenarioRunner = null;
        }

        if (_engine is not null)
        {
            _engine.StateChanged -= OnEngineStateChanged;
            await _engine.DisposeAsync();
            _engine = null;
        }

        _manualProvider = null;
    }

    /// <summary>
    /// This may run off the UI thread. The snapshot and history queueing happen on the calling
    /// thread; applying the snapshot is sent to the dispatcher unless that is already the current
    /// thread or no Application exists.
    /// </summary>
    private void OnEngineStateChanged(object? sender, EventArgs e)
    {
        if (_engine is null)
        {
            return;
        }

        // Capturing the snapshot before dispatching means the UI applies the state as of this
        // event, not as of when the dispatcher runs.
        MeetingSnapshot snapshot = _engine.GetSnapshot();
        QueueMeetingHistorySnapshot(_engine.History);
        if (_dispatcher.CheckAccess() || Application.Current is null)
        {
            ApplySnapshot(snapshot);
        }
        else
        {
            _ = _dispatcher.InvokeAsync(() => ApplySnapshot(snapshot));
        }
    }

    /// <summary>
    /// When history saving is off, no session id is set, so queueing and finalizing both return
    /// early.
    /// </summary>
    private async Task BeginMeetingHistoryAsync(MeetingProfile profile)
    {
        if (!SaveMeetingHistory)
        {
            return;
        }

        // The id is "session_" followed by 32 hex digits, and clearing the finalized flag
        // re-enables queueing for the new meeting.
        _activeHistorySessionId = $"session_{Guid.NewGuid():N}";
        _activeHistoryStartedAtUtc = DateTimeOffset.UtcNow;
        _historySessionFinalized = false;

        try
        {
            // The title is "Company — Role", or the profile name when the company is blank; the
            // nulls, zero and false fill values not known at the start.
            await _dataStore.CreateMeetingHistorySessionAsync(new MeetingHistorySession(
                _activeHistorySessionId,
                profile.Id,
                profile.Name,
                profile.Company,
                profile.Role,
                _activeHistoryStartedAtUtc,
                null,
                SelectedSimulationMode,
                null,
                0,
                string.IsNullOrWhiteSpace(profile.Company) ? profile.Name : $"{profile.Company} \u2014 {profile.Role}",
                false));
        }
        catch (Exception exception)
        {
            // Clearing the id turns off history for this meeting, while the meeting itself
            // continues.
            _logger.LogWarning(exception, "Meeting history session creation failed; live meeting continues.");
            _activeHistorySessionId = null;
        }
    }

    /// <summary>
    /// A question written less than 750 ms ago is skipped only when it is ResponseReady; other
    /// states are always written. For example, written at 0 ms and ResponseReady again at 500 ms it
    /// is skipped; at 800 ms it is written.
    /// </summary>
    private void QueueMeetingHistorySnapshot(IReadOnlyList<DetectedQuestion> questions)
    {
        string? sessionId = _activeHistorySessionId;
        if (string.IsNullOrWhiteSpace(sessionId) || _historySessionFinalized)
        {
            return;
        }

        DateTimeOffset snapshotAtUtc = DateTimeOffset.UtcNow;
        foreach (DetectedQuestion question in questions)
        {
            if (_historyLastWrite.TryGetValue(question.Id, out DateTimeOffset lastWriteAtUtc) &&
                snapshotAtUtc - lastWriteAtUtc < TimeSpan.FromMilliseconds(750) &&
                question.State == QuestionState.ResponseReady)
            {
                continue;
            }

            _historyLastWrite[question.Id] = snapshotAtUtc;
            MeetingHistoryItem item = ToHistoryItem(sessionId, question, snapshotAtUtc, interrupted: false);
            // Each write is chained after the previous one on the thread pool, and Unwrap makes
            // the tail finish only when the async write does. Errors are caught inside, so the
            // tail never faults and later writes and finalization still run.
            _historyWriteTail = _historyWriteTail.ContinueWith(async _ =>
            {
                try
                {
                    await _dataStore.UpsertMeetingHistoryItemAsync(item);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Meeting history item write failed; live meeting continues.");
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    private async Task FinalizeMeetingHistoryAsync(string reason, bool interrupted)
    {
        string? sessionId = _activeHistorySessionId;
        if (string.IsNullOrWhiteSpace(sessionId) || _historySessionFinalized)
        {
            return;
        }

        // Set before the await so snapshots arriving meanwhile stop adding writes to the tail.
        _historySessionFinalized = true;
        // Every queued per-item write completes first, so an older snapshot never lands over the
        // final items and the session is queryable as finalized only after them.
        await _historyWriteTail;
        // Every question is written once more. An item is marked interrupted only when the meeting
        // was interrupted and the question is still Detected or ResponseReady.
        if (_engine is not null)
        {
            foreach (DetectedQuestion question in _engine.History)
            {
                MeetingHistoryItem item = ToHistoryItem(
                    sessionId,
                    question,
                    DateTimeOffset.UtcNow,
                    interrupted && question.State is QuestionState.Detected or QuestionState.ResponseReady);
                try
                {
                    await _dataStore.UpsertMeetingHistoryItemAsync(item);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Final meeting history item write failed.");
                }
            }
        }

        try
        {
            // The question count comes from the engine's history, or 0 if the engine is gone, in
            // which case no final item writes were made.
            await _dataStore.FinalizeMeetingHistorySessionAsync(
                sessionId,
                DateTimeOffset.UtcNow,
                reason,
                _engine?.History.Count ?? 0,
                interrupted);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Meeting history finalization failed; live shutdown continues.");
        }

        // The finalized flag stays true until BeginMeetingHistoryAsync resets it for the next
        // meeting.
        _activeHistorySessionId = null;
    }
}
