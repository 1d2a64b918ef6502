/*
 * Implements the meeting view model's user actions. Starting and ending a live session each follow
 * two layers. The public method decides, under `_sessionOperationSync`, whether to reuse an
 * in-flight task, suppress the request, or launch an owned task. The owned task then waits on
 * `_lifecycleGate`, so a start, an end and guided onboarding never run their bodies at the same
 * time. A generation number taken at each start lets the owned start notice that
 * `_sessionGeneration` has moved past it, and an end request cancels the start token to halt audio
 * intake. The remaining methods manage capture-protection diagnostics, Live Session window
 * preferences, manual event injection, personal-context entries, context import and its review
 * candidates, guided onboarding, and interview profile creation and deletion.
 */
using System.Windows;
using Microsoft.Extensions.Logging;
using MeetingQuestionAssistant.App.Services;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Microsoft.Win32;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel
{
    /// <summary>
    /// Concurrent callers share one start: while a start is still running they get back that same
    /// task. The method returns Task.CompletedTask, doing nothing, when shutdown is requested, a
    /// live session or engine already exists, or an end is still running. Every check and the
    /// assignment of `_sessionStartOperation` happen inside one lock, so two callers cannot both
    /// launch a start.
    /// </summary>
    public Task StartMeetingModeAsync()
    {
        long generation;
        Task operation;
        lock (_sessionOperationSync)
        {
            if (_shutdownRequested)
            {
                _logger.LogInformation("Session start suppressed because application shutdown is in progress.");
                return Task.CompletedTask;
            }

            if (IsLiveSessionMode || _engine is not null)
            {
                _logger.LogInformation("Duplicate session start suppressed for active generation {SessionGeneration}.", _sessionGeneration);
                return Task.CompletedTask;
            }

            operation = _sessionStartOperation;
            if (operation is not null && !operation.IsCompleted)
            {
                _logger.LogInformation("Duplicate session start reused for generation {SessionGeneration}.", _sessionGeneration);
                return operation;
            }

            operation = _sessionEndOperation;
            if (operation is not null && !operation.IsCompleted)
            {
                _logger.LogInformation("Session start suppressed while end operation is in progress for generation {SessionGeneration}.", _sessionGeneration);
                return Task.CompletedTask;
            }

            // Each start gets a fresh token source. Any earlier source belongs to a start that has
            // already completed, because an in-flight start returned above.
            _sessionStartCancellation?.Dispose();
            _sessionStartCancellation = new CancellationTokenSource();
            // The owned task receives this number and compares it with `_sessionGeneration` after
            // each await to tell whether it is still the current start.
            generation = ++_sessionGeneration;
            // The owned task runs synchronously only up to its first await on the gate.
            // `_sessionStartOperation` is assigned before the lock is released, so the next caller
            // sees it.
            _sessionStartOperation = StartMeetingModeOwnedAsync(generation, _sessionStartCancellation.Token);
            operation = _sessionStartOperation;
        }

        return operation;
    }

    /// <summary>
    /// Holds `_lifecycleGate` for its whole body and releases it in the finally block, so an end
    /// request waits until this start returns or fails.
    /// </summary>
    private async Task StartMeetingModeOwnedAsync(long generation, CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync();
        try
        {
            // While providers restart, cancelling the start token (`EndSessionCoreAsync` does
            // this) stops audio intake synchronously. Disposing the registration when the block
            // ends detaches that callback for the rest of startup.
            using (cancellationToken.Register(() => _audioTranscriptionService.CancelAudioIntakeSynchronously()))
            {
                if (!_shutdownRequested)
                    await RestartLiveIntelligenceAsync(generation, cancellationToken);
                else
                    _logger.LogInformation("Skipping text session startup for generation {SessionGeneration} because shutdown is in progress.", generation);
            }
            // If `_sessionGeneration` has moved on while a live session is showing, this start
            // tears down its media with the window-close reason and skips persisting history for
            // itself.
            if (generation != _sessionGeneration && IsLiveSessionMode)
            {
                _logger.LogInformation("Discarding live audio startup for stale generation {SessionGeneration}.", generation);
                await CleanupLiveMediaAfterEndAsync(generation, "SessionWindow close");
                return;
            }
            _logger.LogInformation("Session startup successful (generation {SessionGeneration}, source Start Session). Answer session active until End Session or application close/fatal shutdown.", generation);
            // Persistence failures are caught here rather than by the outer handler. They mark the
            // stage `persistence_failed` and activate a fallback, then flow continues into the
            // health snapshot instead of returning.
            try
            {
                ConfigureOpenAiProviders();
                ConfigureDynamicSession(SelectedLiveSessionType);
                await _dataStore.CreateMeetingHistoryRecordAsync(new MeetingHistoryStartRequest(
                    _sessionId, SelectedProfile?.Id, SelectedLiveSessionType, _sessionView.Model.StartedUtc, _sessionWindowConfig.Metadata["mode"], _sessionWindowConfig.Metadata["answer_depth"], _sessionWindowConfig.Metadata["persistence"], LiveSessionPrivacyEnabled, _sessionWindowConfig.Metadata["meeting_intelligence"], _sessionWindowConfig.Metadata["intent_evidence"], _sessionWindowConfig.Metadata["format_decisions"], _sessionWindowConfig.Metadata["speed_mode"], LiveAudioLoopbackEnabled, LiveAudioEchoWindowSeconds, _sessionWindowConfig.Metadata["semantic_suppression"], Environment.ProcessorCount, Environment.ProcessorCount));
                // The source label joins simulation mode and transcription backend with a colon.
                // The audio kind is "microphone" only for LocalMicrophone; any other active source
                // is recorded as "system_loopback".
                TranscriptSessionRecord transcriptSession = new(_sessionId, SelectedProfile?.Id, SelectedLiveSessionType, _sessionView.Model.StartedUtc, $"{SelectedSimulationMode}:{SelectedTranscriptionBackend}", _activeAudioSource is AudioSourceKind.LocalMicrophone ? "microphone" : "system_loopback", _selectedAudioFormat.Validation.UsesContinuousVoiceActivityDetection);
                // This write is tied to `_cancellation` rather than the start token passed to this
                // method.
                await _dataStore.StartTranscriptSessionAsync(transcriptSession, _cancellation.Token);
                // The archive projection is started without awaiting and with a default token, so
                // its outcome is not observed here.
                _ = _transcriptArchiveProjection.ProjectAvailableAsync(default);
            }
            catch (Exception ex)
            {
                SessionStartupStage = "persistence_failed";
                IsLiveCaptureActive = false;
                IsEngineHealthy = false;
                LiveSessionError = ex.Message;
                // The fallback category depends only on the exception's type name, compared
                // ordinally. An exception whose type is named SQLiteException gives "Persistence
                // or storage failure"; any other gives the engine or session initialization
                // message.
                ActivateFailureFallback(string.Equals(ex.GetType().Name, "SQLiteException", StringComparison.Ordinal) ? "Persistence or storage failure" : "Engine or session initialization failure", ex.Message);
                _logger.LogError(ex, "Meeting history persistence initialization failed.");
            }

            if (generation != _sessionGeneration && IsLiveSessionMode)
            {
                _logger.LogInformation("Discarding text session startup for stale generation {SessionGeneration}.", generation);
                await CleanupLiveMediaAfterEndAsync(generation, "SessionWindow close");
                return;
            }

            // The snapshot is awaited, so the generation is checked again afterwards before its
            // result is acted on.
            var healthSnapshot = await RefreshDiagnosticsAsync(isSnapshot: true);
            if (generation != _sessionGeneration && IsLiveSessionMode)
            {
                _logger.LogInformation("Discarding startup health snapshot for stale generation {SessionGeneration}.", generation);
                await CleanupLiveMediaAfterEndAsync(generation, "SessionWindow close");
                return;
            }
            // A snapshot that is not started or reports a critical failure goes through the normal
            // end path, which stops providers, finalizes history and clears IsLiveSessionMode.
            if (!healthSnapshot.IsStarted || healthSnapshot.HasCriticalFailure)
            {
                _logger.LogError("Startup aborted immediately after initial health snapshot indicates critical failure.");
                // Not awaited: the end waits for the lifecycle gate, which this start holds until it returns.
                _ = EndSessionAsync();
                return;
            }

            SessionStartupStage = "complete";
            // The stub and OpenAI branches build different status texts. When healthy, both set
            // IsLiveSessionMode and switch navigation to Live Session; the stub branch's status
            // also includes whether capture protection was verified.
            if (UsesDeterministicStubProvider)
            {
                StartupBlockingFaultCode = 0;
                if (healthSnapshot.HasCriticalFailure || !healthSnapshot.IsStarted)
                {
                    IsStartupBlocked = true;
                    StartupStatusMessage = healthSnapshot.Events.FirstOrDefault()?.UserMessage ?? "Required startup components are unavailable.";
                    IsLiveSessionMode = true;
                }
                else
                {
                // The path label takes the first true flag in this order: Velox fast path,
                // contextful fast-answer, recognized-hypothesis, otherwise optimized. For example,
                // IsVeloxFastPath false with UsesContextfulFastAnswerPath true gives "contextful
                // fast-answer". The session id and simulation mode are XML-escaped.
                Status = healthSnapshot.IsDegraded
                    ? "Answer-ready in degraded mode: deterministic testing. Optional validated subsystem failures are reported in Live Session Health; no readiness override was applied."
                    : $"Answer-ready in {(healthSnapshot.IsVeloxFastPath ? "Velox fast path" : healthSnapshot.UsesContextfulFastAnswerPath ? "contextful fast-answer" : healthSnapshot.UsesIncrementalRecognizedHypotheses ? "recognized-hypothesis" : "optimized")} mode: deterministic testing. Session {XmlEscape(_sessionId)} source {XmlEscape(SelectedSimulationMode)} privacy {(AreCaptureProtectionBehaviorsVerified() ? "applied" : "unverified or not requested")}.";
                IsLiveSessionMode = true;
                SelectedNavigationArea = "Live Session";
                _logger.LogInformation("Session successfully started with {Provider} in STUB mode", XmlEscape(SelectedSimulationMode));
                }
            }
            else
            {
                _logger.LogInformation("Session successfully started with OpenAI SDK provider (generation {SessionGeneration})", generation);
                StartupBlockingFaultCode = 0;
                if (healthSnapshot.HasCriticalFailure || !healthSnapshot.IsStarted)
                {
                    IsStartupBlocked = true;
                    StartupStatusMessage = healthSnapshot.Events.FirstOrDefault()?.UserMessage ?? "Required startup components are unavailable.";
                    _logger.LogError("{Diagnostic}", healthSnapshot.Diagnostics);
                    IsLiveSessionMode = true;
                }
                else
                {
                    Status = healthSnapshot.IsDegraded
                        ? "Answer-ready in degraded mode. Optional validated subsystem failures are reported in Live Session Health; no readiness override was applied."
                        : "Answer-ready. Session " + XmlEscape(_sessionId) + " source " + XmlEscape(SelectedSimulationMode) + (healthSnapshot.IsVeloxFastPath ? " using Velox fast path." : healthSnapshot.UsesContextfulFastAnswerPath ? " using contextful fast-answer path." : healthSnapshot.UsesIncrementalRecognizedHypotheses ? " using recognized-hypothesis path." : " using optimized path.");
                    IsLiveSessionMode = true;
                    SelectedNavigationArea = "Live Session";
                }
                _logger.LogInformation("Live session armed after a passing initial health snapshot; no synthetic question was injected.");
            }

            // The diagnostics are logged for every start that reaches this point, whichever
            // provider branch ran.
            _logger.LogInformation("{Diagnostic}", healthSnapshot.Diagnostics);
            // The post-hoc audit refresh is started without awaiting, so the gate is released
            // without waiting for it.
            _ = RefreshDiagnosticsAsync(isPosthocAudit: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dynamic session start failed for generation {SessionGeneration}", generation);
            // Failure state is written only when this start is still the current generation, so a
            // superseded start cannot overwrite the state of a newer one.
            if (generation == _sessionGeneration)
            {
                SessionStartupStage = "failed";
                IsLiveCaptureActive = false;
                IsEngineHealthy = false;
                LiveSessionError = ex.Message;
                Status = $"Session activation failed: {ex.Message}";
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public Task EndSessionAsync()
    {
        // An end requested by the user is recorded as not interrupted; a window close goes through
        // the same core with interrupted set to true.
        return EndSessionCoreAsync("End Session", interrupted: false);
    }

    /// <summary>
    /// Cancels any pending start first, even when the request then reuses an existing end or is
    /// already satisfied. The new end waits on the gate until the cancelled start releases it.
    /// </summary>
    private Task EndSessionCoreAsync(string endReason, bool interrupted)
    {
        Task operation;
        lock (_sessionOperationSync)
        {
            _logger.LogInformation("Session end requested from {EndSource} for generation {SessionGeneration}.", endReason, _sessionGeneration);
            _sessionStartCancellation?.Cancel();
            operation = _sessionEndOperation;
            if (operation is not null && !operation.IsCompleted)
            {
                _logger.LogInformation("Existing session end operation reused for generation {SessionGeneration}.", _sessionGeneration);
                return operation;
            }

            // The pattern `is not { IsCompleted: false }` is true when there is no start task or
            // it has completed. The request counts as satisfied only when no engine, no live mode
            // and no running start remain.
            if (_engine is null && !IsLiveSessionMode && _sessionStartOperation is not { IsCompleted: false })
            {
                _logger.LogInformation("Session end request from {EndSource} was already satisfied for generation {SessionGeneration}.", endReason, _sessionGeneration);
                return Task.CompletedTask;
            }

            // The owned end is created inside the lock, so a second request arriving before it
            // finishes reuses this same task.
            _sessionEndOperation = EndSessionOwnedAsync(endReason, interrupted);
            operation = _sessionEndOperation;
        }
        return operation;
    }

    /// <summary>
    /// Preferences are saved and providers stopped before meeting history is finalized, and the
    /// current session is stopped only after that. There is no catch: an exception skips the UI
    /// reset below, but the finally block still releases the gate.
    /// </summary>
    private async Task EndSessionOwnedAsync(string endReason, bool interrupted)
    {
        await _lifecycleGate.WaitAsync();
        try
        {
            Status = "Ending...";
            SaveSessionWindowPreferences();
            await StopLiveProvidersNoThrowAsync();
            await FinalizeMeetingHistoryAsync(endReason, interrupted);
            // Called while this method holds `_lifecycleGate`; guided onboarding calls it under
            // the gate as well.
            await StopCurrentSessionNoLockAsync();
            IsLiveSessionMode = false;
            SelectedNavigationArea = "Meeting";
            Status = "Meeting ended. Prepare the next session when you are ready.";
            NextStatus = string.Empty;
            LiveUpdateAvailable = false;
            // The backing field is cleared directly, so change notifications for it and the
            // properties derived from it are raised by hand.
            _displayedSessionQuestionId = string.Empty;
            OnPropertyChanged(nameof(DisplayedSessionQuestionId));
            OnPropertyChanged(nameof(IsViewingLive));
            OnPropertyChanged(nameof(SessionViewLabel));
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public Task EndSessionFromWindowCloseAsync()
    {
        return EndSessionCoreAsync("SessionWindow close", interrupted: true);
    }

    /// <summary>
    /// The counter goes up only for an Applied outcome, so it counts successful protections in this
    /// run. The diagnostics text is rebuilt from scratch each time; the two methods below append to
    /// it.
    /// </summary>
    public void RecordCaptureProtectionResult(WindowCaptureProtectionResult result, bool handleAvailable)
    {
        if (result.Outcome is WindowCaptureProtectionOutcome.Applied)
        {
            _privacyApplicationCount++;
        }

        LiveSessionPrivacyStatus = result.Outcome switch
        {
            WindowCaptureProtectionOutcome.Applied => "Capture protection active",
            WindowCaptureProtectionOutcome.NotApplied => "Privacy off",
            _ => "Privacy unavailable"
        };
        // "Attempted" is true for every outcome except NotApplied, UnsupportedOperatingSystem and
        // WindowHandleUnavailable. The OS line only reports whether the running Windows build is
        // at least 10.0.19041.
        PrivacyDiagnostics = string.Join(Environment.NewLine,
            $"Privacy setting enabled: {LiveSessionPrivacyEnabled}",
            $"SessionWindow HWND available: {handleAvailable}",
            "OS support result: " + (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) ? "Supported version" : "Unsupported version"),
            $"SetWindowDisplayAffinity attempted: {result.Outcome is not WindowCaptureProtectionOutcome.NotApplied and not WindowCaptureProtectionOutcome.UnsupportedOperatingSystem and not WindowCaptureProtectionOutcome.WindowHandleUnavailable}",
            "Requested affinity: WDA_EXCLUDEFROMCAPTURE (0x00000011)",
            $"Native call result: {result.Outcome}",
            "Win32 error code: " + (result.Win32ErrorCode?.ToString() ?? "none"),
            $"Applied/result timestamp UTC: {result.Timestamp:O}",
            $"Protection applications this run: {_privacyApplicationCount}");
    }

    /// <summary>
    /// Appends one line, so the cleanup result follows whatever the last protection result wrote.
    /// </summary>
    public void RecordCaptureProtectionCleanup(WindowCaptureProtectionResult result)
    {
        PrivacyDiagnostics = PrivacyDiagnostics + Environment.NewLine +
            $"Cleanup result: {result.Outcome}; timestamp UTC: {result.Timestamp:O}; Win32 error: {result.Win32ErrorCode?.ToString() ?? "none"}";
    }

    /// <summary>
    /// Also appends, so repeated calls add more lines until the next capture-protection result
    /// rebuilds the text.
    /// </summary>
    public void RecordLiveWindowDiagnostics(bool hostIsLive, bool sessionWindowShowInTaskbar, Visibility workspaceVisibility, bool workspaceShowInTaskbar)
    {
        PrivacyDiagnostics += Environment.NewLine +
            $"Live session: {hostIsLive}; SessionWindow ShowInTaskbar: {sessionWindowShowInTaskbar}; MainWindow visibility: {workspaceVisibility}; MainWindow ShowInTaskbar: {workspaceShowInTaskbar}";
    }

    /// <summary>
    /// Returns a copy of the stored preferences in which opacity, answer text size and
    /// always-on-top come from the live bound properties; size and position come from the stored
    /// record.
    /// </summary>
    public SessionWindowPreferences GetSessionWindowPreferences() => _sessionWindowPreferences with
    {
        Opacity = SessionOpacity,
        AnswerTextSize = SessionAnswerFontSize,
        AlwaysOnTop = SessionAlwaysOnTop
    };

    /// <summary>
    /// Updates the in-memory record only. Nothing reaches storage until
    /// `SaveSessionWindowPreferences` runs, for example during session end.
    /// </summary>
    public void UpdateSessionWindowLayout(double width, double height, double left, double top)
    {
        _sessionWindowPreferences = GetSessionWindowPreferences() with { Width = width, Height = height, Left = left, Top = top };
    }

    /// <summary>
    /// Errors are logged and swallowed, so a failing save does not stop `EndSessionOwnedAsync`
    /// before providers are stopped.
    /// </summary>
    public void SaveSessionWindowPreferences()
    {
        try
        {
            _sessionWindowPreferences = GetSessionWindowPreferences();
            SaveRuntimeConfiguration();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving Live Session layout preferences failed.");
        }
    }

    /// <summary>
    /// The defaults are copied into the bound properties before saving. The save re-reads those
    /// properties through `GetSessionWindowPreferences`, so skipping this step would save the old
    /// values again.
    /// </summary>
    private void ResetSessionWindowLayout()
    {
        _sessionWindowPreferences = DefaultSessionWindowPreferences();
        SessionOpacity = _sessionWindowPreferences.Opacity;
        SessionAnswerFontSize = _sessionWindowPreferences.AnswerTextSize;
        SessionAlwaysOnTop = _sessionWindowPreferences.AlwaysOnTop;
        SaveSessionWindowPreferences();
        Status = "Live Session layout preferences reset to defaults.";
    }

    /// <summary>
    /// Switches to Manual mode and starts a session when needed. The start can return without
    /// creating a provider (for example during shutdown or while an end runs), so the provider is
    /// checked again afterwards.
    /// </summary>
    public async Task InjectManualEventAsync()
    {
        if (SelectedSimulationMode != "Manual")
            await SetSimulationModeAsync("Manual");
        if (_engine is null || _manualProvider is null)
            await StartMeetingModeAsync();
        if (_manualProvider is null)
        {
            Status = "Manual simulation provider is not ready.";
            return;
        }

        var source = ParseAudioSource(ManualSource);
        var eventType = ParseEventType(ManualEventType);
        // Leading and trailing whitespace is trimmed from the manual text before injection; source
        // and event type are parsed from the editor strings.
        await _manualProvider.InjectAsync(source, eventType, ManualText.Trim());
        RenderManualRecentEvents();
    }

    /// <summary>
    /// The collection is cleared only after the list call succeeds, so a failing store leaves the
    /// previous entries on screen and only the status reports the error.
    /// </summary>
    public async Task RefreshPersonalContextAsync()
    {
        try
        {
            var entries = await _dataStore.ListPersonalContextEntriesAsync(SelectedProfile?.Id);
            PersonalContextEntries.Clear();
            foreach (var entry in entries)
                PersonalContextEntries.Add(entry);
            PersonalContextStatus = SelectedProfile is null
                ? $"Loaded {entries.Count} reusable personal-context entries."
                : $"Loaded {entries.Count} reusable and {SelectedProfile.Name} entries.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Refreshing personal context failed.");
            PersonalContextStatus = $"Personal context refresh failed: {ex.Message}";
        }
    }

    public async Task SavePersonalContextAsync()
    {
        // Any scope text other than "Reusable" maps to InterviewProfile, and that scope requires a
        // selected profile.
        var scope = SelectedPersonalContextScope == "Reusable" ? PersonalContextScope.Reusable : PersonalContextScope.InterviewProfile;
        if (scope == PersonalContextScope.InterviewProfile && SelectedProfile is null)
        {
            PersonalContextStatus = "Select a profile before saving personal context.";
            return;
        }

        if (string.IsNullOrWhiteSpace(PersonalContextTitle) || string.IsNullOrWhiteSpace(PersonalContextContent))
        {
            PersonalContextStatus = "Title and content are required.";
            return;
        }

        // An existing selection is updated in place; otherwise a new id is "ctx_" followed by the
        // GUID as 32 hex digits with no dashes.
        var entryId = SelectedPersonalContextEntry?.Id ?? $"ctx_{Guid.NewGuid():N}";
        // Reusable entries are stored with a null profile id, and a blank category becomes
        // "General". Exceptions from the store are not caught here.
        await _dataStore.UpsertPersonalContextEntryAsync(new PersonalContextUpsert(
            entryId,
            scope == PersonalContextScope.Reusable ? null : SelectedProfile!.Id,
            string.IsNullOrWhiteSpace(PersonalContextCategory) ? "General" : PersonalContextCategory,
            PersonalContextTitle,
            PersonalContextContent,
            ParseTags(PersonalContextTags),
            PersonalContextSourceKind,
            PersonalContextSourceDescription,
            true,
            scope));
        // After the refresh, the entry is selected again by id so the editor keeps pointing at the
        // row just saved.
        await RefreshPersonalContextAsync();
        SelectedPersonalContextEntry = PersonalContextEntries.FirstOrDefault(entry => entry.Id == entryId);
        PersonalContextStatus = $"Saved personal context: {PersonalContextTitle}.";
    }

    public async Task DeletePersonalContextAsync()
    {
        if (SelectedPersonalContextEntry is null)
        {
            PersonalContextStatus = "Select a personal-context entry to delete.";
            return;
        }

        // The title is read before the editor is cleared so the status message can still name the
        // deleted entry.
        var title = SelectedPersonalContextEntry.Title;
        await _dataStore.DeletePersonalContextEntryAsync(SelectedPersonalContextEntry.Id);
        ClearPersonalContextEditor();
        await RefreshPersonalContextAsync();
        PersonalContextStatus = $"Deleted personal context: {title}.";
    }

    /// <summary>
    /// Requires a selected profile and shows the formatted retrieval result for the test question.
    /// </summary>
    public async Task TestPersonalContextRetrievalAsync()
    {
        if (SelectedProfile is null)
        {
            PersonalContextRetrievalDiagnostics = "No profile selected.";
            return;
        }

        var result = await _dataStore.RetrievePersonalContextAsync(new PersonalContextRetrievalRequest(
            SelectedProfile.Id,
            PersonalContextTestQuestion));
        PersonalContextRetrievalDiagnostics = FormatPersonalContextRetrievalDiagnostics(result);
    }

    public async Task ExtractContextCandidatesAsync()
    {
        var importScope = SelectedContextImportScope == "Reusable" ? PersonalContextScope.Reusable : PersonalContextScope.InterviewProfile;
        // A job-description import always needs a profile, even with the Reusable scope chosen,
        // because it is stored with InterviewProfile scope below.
        if ((importScope == PersonalContextScope.InterviewProfile || SelectedContextImportSource == "Job Description Text") && SelectedProfile is null)
        {
            ContextImportStatus = "Select an active meeting profile before importing context.";
            return;
        }

        if (_contextExtractionProvider is null)
        {
            ContextImportStatus = "Context extraction provider is unavailable in this development host.";
            return;
        }

        ConfigureOpenAiProviders();
        var sourceKind = SelectedContextImportSource == "Job Description Text"
            ? ContextImportSourceKind.JobDescriptionText
            : ContextImportSourceKind.ResumeText;

        var sourceDescription = sourceKind == ContextImportSourceKind.ResumeText
            ? "Pasted resume text"
            : $"Pasted job description for {SelectedProfile!.Name}";
        var importService = new ContextImportService(_dataStore, _contextExtractionProvider);
        var result = await importService.ExtractCandidatesAsync(new ContextImportRequest(
            sourceKind,
            ContextImportText,
            sourceDescription,
            SelectedProfile?.Id,
            sourceKind == ContextImportSourceKind.JobDescriptionText ? PersonalContextScope.InterviewProfile : importScope));
        // On failure the previous candidate list is left untouched and only the status shows the
        // error.
        if (!result.IsSuccess)
        {
            ContextImportStatus = result.ErrorMessage;
            return;
        }

        ContextImportCandidates.Clear();
        foreach (var candidate in result.Candidates)
        {
            // Each candidate is wrapped in its own view model so the review list can track
            // selection and replace it after approval or rejection.
            ContextImportCandidates.Add(new ContextImportCandidateViewModel(candidate));
        }

        ContextImportStatus = $"Created {result.Candidates.Count} unapproved review candidates. Select entries to approve or reject.";
    }

    public void SelectResumeFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Resume File",
            Filter = "Resume files (*.pdf;*.docx)|*.pdf;*.docx|PDF files (*.pdf)|*.pdf|Word documents (*.docx)|*.docx",
            Multiselect = false,
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool, so both false and null leave the previously selected
        // path unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _selectedResumeFilePath = dialog.FileName;
        OnPropertyChanged(nameof(SelectedResumeFileName));
        ContextImportStatus = $"Selected resume file: {SelectedResumeFileName}.";
    }

    /// <summary>
    /// Uses the path chosen by `SelectResumeFile`. Extraction failures stop here with the
    /// extractor's message, before any provider configuration or candidate changes.
    /// </summary>
    public async Task ImportResumeFileAsync()
    {
        var importScope = SelectedContextImportScope == "Reusable" ? PersonalContextScope.Reusable : PersonalContextScope.InterviewProfile;
        if (importScope == PersonalContextScope.InterviewProfile && SelectedProfile is null)
        {
            ContextImportStatus = "Select an active meeting profile before importing a resume file.";
            return;
        }

        if (_contextExtractionProvider is null || _documentTextExtractor is null)
        {
            ContextImportStatus = "Resume-file import is unavailable in this development host.";
            return;
        }

        var extraction = await _documentTextExtractor.ExtractAsync(_selectedResumeFilePath);
        if (!extraction.IsSuccess)
        {
            ContextImportStatus = extraction.ErrorMessage;
            return;
        }

        ConfigureOpenAiProviders();
        ContextImportStatus = $"Extracted text from {extraction.FileName}. Creating review candidates...";
        var importService = new ContextImportService(_dataStore, _contextExtractionProvider);
        // Unlike pasted job descriptions, resume files keep the scope chosen in the editor.
        var result = await importService.ExtractCandidatesAsync(new ContextImportRequest(
            ContextImportSourceKind.ResumeText,
            extraction.Text,
            $"Imported resume file: {extraction.FileName}",
            SelectedProfile?.Id,
            importScope));
        if (!result.IsSuccess)
        {
            ContextImportStatus = result.ErrorMessage;
            return;
        }

        ContextImportCandidates.Clear();
        foreach (var candidate in result.Candidates)
        {
            ContextImportCandidates.Add(new ContextImportCandidateViewModel(candidate));
        }

        ContextImportStatus = $"Imported {extraction.FileName} and created {result.Candidates.Count} unapproved review candidates.";
    }

    /// <summary>
    /// Runs initialization first and requires a profile. It then holds the lifecycle gate so
    /// onboarding cannot overlap a start or end, stops the current session and remote meeting
    /// audio, and starts microphone capture before microphone transcription.
    /// </summary>
    public async Task StartGuidedOnboardingAsync()
    {
        await InitializeAsync();
        if (SelectedProfile is null)
        {
            OnboardingStatus = "Select a profile before starting guided onboarding.";
            return;
        }

        await _lifecycleGate.WaitAsync();
        try
        {
            await StopCurrentSessionNoLockAsync();
            await _audioTranscriptionService.StopAsync(AudioSourceKind.RemoteMeetingAudio);
            await _audioCaptureService.StopAsync(AudioSourceKind.RemoteMeetingAudio);
            ConfigureOpenAiProviders();
            ContextImportCandidates.Clear();
            _guidedOnboarding.Start();
            IsGuidedOnboardingActive = true;
            ApplyGuidedOnboardingState();
            await EnsureAudioDevicesAsync();
            var messages = new List<string>();
            if (SelectedMicrophoneDevice is not null)
            {
                messages.Add(await StartSelectedAudioAsync(AudioSourceKind.LocalMicrophone, SelectedMicrophoneDevice));
                messages.Add(await StartSelectedTranscriptionAsync(AudioSourceKind.LocalMicrophone, CreateSpeechOptions(AudioSourceKind.LocalMicrophone)));
            }
            else
            {
                // Without a microphone, onboarding still starts so its screens can be reviewed,
                // but no speech is captured.
                messages.Add("No microphone device is selected; onboarding remains available for UI review but cannot capture speech.");
            }
            OnboardingStatus = "Guided onboarding started. " + string.Join(" ", messages);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Back, Skip and Next do nothing unless onboarding is active.
    /// </summary>
    public void OnboardingBack()
    {
        if (!IsGuidedOnboardingActive)
            return;
        _guidedOnboarding.Back();
        ApplyGuidedOnboardingState();
        OnboardingStatus = "Moved back. Review or edit the previous answer before continuing.";
    }

    public async Task OnboardingSkipAsync()
    {
        if (!IsGuidedOnboardingActive)
            return;
        _guidedOnboarding.Skip();
        await ContinueOrExtractGuidedOnboardingAsync();
    }

    public async Task OnboardingNextAsync()
    {
        if (!IsGuidedOnboardingActive)
            return;
        _guidedOnboarding.Next();
        await ContinueOrExtractGuidedOnboardingAsync();
    }

    /// <summary>
    /// Runs without the lifecycle gate and stops only the local microphone capture and
    /// transcription started by onboarding.
    /// </summary>
    public async Task CancelGuidedOnboardingAsync()
    {
        _guidedOnboarding.Cancel();
        IsGuidedOnboardingActive = false;
        OnboardingLivePartial = string.Empty;
        OnboardingStatus = "Guided onboarding cancelled. No candidates or personal context were created.";
        await _audioTranscriptionService.StopAsync(AudioSourceKind.LocalMicrophone);
        await _audioCaptureService.StopAsync(AudioSourceKind.LocalMicrophone);
    }

    public async Task ApproveSelectedContextCandidatesAsync()
    {
        if (_contextExtractionProvider is null)
        {
            ContextImportStatus = "Select an active profile before approving candidates.";
            return;
        }

        // Only candidates that are selected and still Unapproved are approved; candidates already
        // approved or rejected are ignored.
        var selected = ContextImportCandidates.Where(candidate => candidate.IsSelected && candidate.Candidate.ReviewState == CandidateReviewState.Unapproved).ToArray();
        if (selected.Length == 0)
        {
            ContextImportStatus = "Select at least one pending candidate to approve.";
            return;
        }

        var importService = new ContextImportService(_dataStore, _contextExtractionProvider);
        var persisted = 0;
        var duplicates = 0;
        // Candidates are approved one at a time. Each result replaces its view model's candidate,
        // and the result adds to the persisted count, the duplicate count, or neither.
        foreach (var candidateViewModel in selected)
        {
            var approval = await importService.ApproveAsync(candidateViewModel.Candidate, SelectedProfile?.Id);
            candidateViewModel.Replace(approval.Candidate);
            persisted += approval.Persisted ? 1 : 0;
            duplicates += approval.WasDuplicate ? 1 : 0;
        }

        await RefreshPersonalContextAsync();
        ContextImportStatus = $"Approved {persisted} candidate(s); skipped {duplicates} duplicate(s). Approved entries are now in the Phase 5 library.";
    }

    /// <summary>
    /// Rejection happens in memory through the import service, with no await. The rejected state
    /// only replaces each candidate in the list.
    /// </summary>
    public void RejectSelectedContextCandidates()
    {
        var selected = ContextImportCandidates.Where(candidate => candidate.IsSelected && candidate.Candidate.ReviewState == CandidateReviewState.Unapproved).ToArray();
        if (selected.Length == 0)
        {
            ContextImportStatus = "Select at least one pending candidate to reject.";
            return;
        }
        if (_contextExtractionProvider is null)
        {
            ContextImportStatus = "Context import service is unavailable.";
            return;
        }
        var importService = new ContextImportService(_dataStore, _contextExtractionProvider);
        foreach (var candidate in selected)
        {
            candidate.Replace(importService.Reject(candidate.Candidate));
        }

        ContextImportStatus = $"Rejected {selected.Length} candidate(s). Rejected candidates were not saved as personal context.";
    }

    /// <summary>
    /// Cancels any running profile extraction and creates a draft with a new "profile_" id and
    /// "Standard" answer length. It clears the candidate list and the extraction fingerprint, then
    /// raises notifications for the derived draft properties whose backing fields were reset
    /// directly.
    /// </summary>
    public void StartProfileCreation()
    {
        SelectedNavigationArea = "Interview Profiles";
        _profileExtractionCancellation?.Cancel();
        _profileDraft = new InterviewProfileDraft($"profile_{Guid.NewGuid():N}", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "Standard");
        DraftCompany = string.Empty;
        DraftRole = string.Empty;
        DraftJobDescription = string.Empty;
        _draftJobDescriptionFilePath = string.Empty;
        _draftResumeFilePath = string.Empty;
        DraftAnswerLengthPreference = "Standard";
        ContextImportCandidates.Clear();
        _lastProfileExtractionFingerprint = string.Empty;
        ProfileCreationStep = InterviewProfileStep.CompanyRole;
        IsCreatingProfile = true;
        ProfileCreationStatus = "Enter the company and position for this interview.";
        ProfileSetupCompletionMessage = string.Empty;
        OnPropertyChanged(nameof(DraftSubmittedResumeFileName));
        OnPropertyChanged(nameof(DraftJobDescriptionFileName));
        OnPropertyChanged(nameof(DraftProfileSummary));
    }

    /// <summary>
    /// Only shows the confirmation; nothing is deleted here. It is refused while an engine exists
    /// or live mode is on.
    /// </summary>
    public void RequestProfileDeletion()
    {
        if (SelectedProfileForManagement is null)
        {
            ProfileDeletionStatus = "Select an interview profile before deleting it.";
            return;
        }
        if (_engine is not null || IsLiveSessionMode)
        {
            ProfileDeletionStatus = "End the active meeting before deleting an interview profile.";
            return;
        }

        ProfileDeletionStatus = string.Empty;
        IsProfileDeletionConfirmationVisible = true;
    }

    public void CancelProfileDeletion()
    {
        IsProfileDeletionConfirmationVisible = false;
        // The cancellation message is skipped while a deletion is running, so that deletion's own
        // status is not overwritten.
        if (!IsDeletingProfile)
            ProfileDeletionStatus = "Profile deletion cancelled.";
    }
}
