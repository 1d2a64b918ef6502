/*
 * Transcript events go into an unbounded channel that one background loop drains. For each event
 * the loop updates the speaker's status line and adds finalized text to a rolling window of turns.
 * A new remote final is then checked for a question, by the analysis provider when one is present
 * and otherwise by a sentence rule. A detected question is recorded and answered on its own task
 * under a linked cancellation source, trying a prepared answer before streaming one from the
 * provider. Shared lists and status strings change only under _gate, and StateChanged is raised
 * under a separate lock after each change.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;

namespace MeetingQuestionAssistant.Core.Engine;

/// <summary>
/// One meeting: finalized remote speech is checked for an interviewer question, and each question
/// is answered from a prepared answer or by the answer provider. Microphone speech is context only.
/// Events are queued and handled one at a time; answers run beside the queue so a newer question
/// can abandon an older one that is still unanswered.
/// </summary>
public sealed partial class MeetingSessionEngine : IAsyncDisposable
{
    /// <summary>
    /// Cap on the conversation turns kept as context.
    /// </summary>
    private const int TurnLimit = 20;
    /// <summary>
    /// Cap on the diagnostics kept for the snapshot; adding a 41st entry removes the oldest.
    /// </summary>
    private const int DiagnosticsLimit = 40;
    /// <summary>
    /// Speaking-rate estimate: 10 words give ceil(10 / 2.5) = 4 seconds.
    /// </summary>
    private const double WordsPerSecond = 2.5;

    /// <summary>
    /// Matched only at the start of a sentence, ignoring case, through OpensWith.
    /// </summary>
    private static readonly string[] QuestionOpeners =
    [
        "what", "why", "how", "when", "where", "who", "which", "can you", "could you", "would you", "will you",
        "do you", "did you", "have you", "are you", "is there", "tell me", "describe", "walk me through",
        "explain", "give me an example", "talk about"
    ];

    /// <summary>
    /// Unlike the openers, cues are plain substrings searched across the whole utterance, including
    /// any small talk before the question.
    /// </summary>
    private static readonly string[] FollowUpCues =
    [
        "follow up", "follow-up", "tell me more", "elaborate", "expand on", "go deeper", "what about", "how about",
        "differently", "that situation", "that project", "what happened next", "why did you"
    ];

    private readonly MeetingProfile _profile;
    private readonly IMeetingDataStore _dataStore;
    private readonly IAnswerGenerationProvider _answerProvider;
    private readonly IQuestionAnalysisProvider? _analysisProvider;
    private readonly PreparedAnswerMatchingService _preparedAnswers;
    private readonly bool _meaningBasedMatching;
    private readonly IMonotonicClock _clock;
    /// <summary>
    /// Unbounded, so writers never wait; SingleReader fits the one ProcessAsync loop that drains
    /// it.
    /// </summary>
    private readonly Channel<TranscriptEvent> _events = Channel.CreateUnbounded<TranscriptEvent>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Ends the processing loop and, through linked sources, every answer still running.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards the question, turn, diagnostic and task lists, _latestAnswer and the three status
    /// strings.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serializes StateChanged. It is never taken while _gate is held, so a handler can call
    /// GetSnapshot.
    /// </summary>
    private readonly object _notifyGate = new();
    private readonly List<DetectedQuestion> _questions = [];
    private readonly List<ConversationTurn> _turns = [];
    private readonly List<string> _diagnostics = [];
    /// <summary>
    /// Every answer task ever started; disposal waits on all of them.
    /// </summary>
    private readonly List<Task> _answering = [];
    private readonly Task _processing;
    /// <summary>
    /// Cancellation for the newest question's answer. It is replaced each time a question starts,
    /// and it is cancelled only when a newer question arrives while this one is still open.
    /// </summary>
    private CancellationTokenSource? _latestAnswer;
    /// <summary>
    /// Shown in the snapshot; each speaker's line follows that speaker's latest event.
    /// </summary>
    private string _status = "Listening for remote questions.";
    private string _remoteStatus = "Waiting for speech";
    private string _microphoneStatus = "Waiting for speech";

    /// <param name="questionAnalysisProvider">Null, or a failing provider, leaves detection to a small local rule.</param>
    public MeetingSessionEngine(
        MeetingProfile profile,
        IMeetingDataStore dataStore,
        IAnswerGenerationProvider answerProvider,
        IQuestionAnalysisProvider? questionAnalysisProvider,
        IPreparedAnswerSemanticMatcher? semanticMatcher,
        bool meaningBasedMatchingEnabled,
        IMonotonicClock clock)
    {
        _profile = profile;
        _dataStore = dataStore;
        _answerProvider = answerProvider;
        _analysisProvider = questionAnalysisProvider;
        _preparedAnswers = new PreparedAnswerMatchingService(dataStore, semanticMatcher);
        _meaningBasedMatching = meaningBasedMatchingEnabled;
        _clock = clock;
        // The loop starts on the thread pool before the constructor returns, so events can be
        // queued at once.
        _processing = Task.Run(ProcessAsync);
    }

    /// <summary>Raised after every change, on whichever thread made it, one at a time.</summary>
    public event EventHandler? StateChanged;

    public IReadOnlyList<DetectedQuestion> History
    {
        // Returns a copy taken under the lock, so callers can iterate while answers keep changing
        // the list.
        get { lock (_gate) return _questions.ToArray(); }
    }

    /// <summary>Safe from any thread; events that arrive after disposal are dropped.</summary>
    public ValueTask EnqueueTranscriptEventAsync(TranscriptEvent transcriptEvent, CancellationToken cancellationToken = default)
    {
        // TryWrite fails only once DisposeAsync has completed the writer; its result is ignored,
        // which drops the event.
        _events.Writer.TryWrite(transcriptEvent);
        return ValueTask.CompletedTask;
    }

    public MeetingSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            // The last question is the active one whether or not it is still open, so a finished
            // answer stays on screen until the next question.
            var active = _questions.LastOrDefault();
            return new MeetingSnapshot(
                _status,
                _profile.DisplayName,
                _remoteStatus,
                _microphoneStatus,
                IsOpen(active) ? "Answering; a new remote question replaces this one." : "Listening for the next remote question.",
                active?.ActionableQuestionText ?? string.Empty,
                active is null ? string.Empty : DescribeQuestion(active),
                active is null ? string.Empty : DisplayAnswer(active),
                active is null ? 0 : SpeakingSeconds(active.AnswerText),
                _questions.AsEnumerable().Reverse().Select(q => $"Q{q.DetectionSequence} [{q.State}, {SourceLabel(q)}] {q.ActionableQuestionText}").ToArray(),
                _diagnostics.ToArray(),
                _questions.Select(q => new MeetingQuestionSnapshot(q.Id, q.ActionableQuestionText, DisplayAnswer(q), SourceLabel(q), SpeakingSeconds(q.AnswerText))).ToArray(),
                active?.Id);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer first stops new events. Cancelling then ends the loop and every
        // answer linked to _shutdown.
        _events.Writer.TryComplete();
        _shutdown.Cancel();
        Task[] pending;
        // Copied under the lock because StartQuestion adds to _answering under the same lock.
        lock (_gate) pending = [.. _answering, _processing];
        await Task.WhenAll(pending);
    }

    private async Task ProcessAsync()
    {
        try
        {
            // Cancelling _shutdown ends the loop even with events still queued, and those events
            // are never handled.
            await foreach (var transcriptEvent in _events.Reader.ReadAllAsync(_shutdown.Token))
            {
                // Events are handled one at a time. The next one waits for this one's detection,
                // but not for its answer.
                await HandleAsync(transcriptEvent, _shutdown.Token);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    private async Task HandleAsync(TranscriptEvent transcriptEvent, CancellationToken cancellationToken)
    {
        var text = transcriptEvent.Text.Trim();
        // The "is A or B" pattern binds before &&, so this reads as (final or corrected) and
        // non-empty. An empty final is treated like a status-only event.
        var finalized = transcriptEvent.EventType is TranscriptEventType.FinalTranscript or TranscriptEventType.TranscriptCorrected && text.Length > 0;
        ConversationTurn[] context;
        lock (_gate)
        {
            // Finals and corrections both fall to the default arm and show "Heard: text".
            var status = transcriptEvent.EventType switch
            {
                TranscriptEventType.SpeechStarted => "Speech started",
                TranscriptEventType.PartialTranscript => $"Hearing: {text}",
                TranscriptEventType.SpeechEnded => "Speech ended",
                _ => $"Heard: {text}"
            };
            if (transcriptEvent.IsMicrophone) _microphoneStatus = status;
            else _remoteStatus = status;
            // Taken before this utterance is added, so detection and answering see only the turns
            // before it.
            context = _turns.ToArray();
            if (finalized)
            {
                // Microphone turns count as the user's actual speech; remote turns are context
                // only.
                _turns.Add(new ConversationTurn(
                    transcriptEvent.IsMicrophone ? AudioSource.Microphone : AudioSource.RemoteAudio,
                    transcriptEvent.IsMicrophone ? TruthStrength.ActualUserSpeech : TruthStrength.RemoteContext,
                    text));
                // Keeps exactly 20 turns: the 21st finalized utterance pushes out the oldest.
                if (_turns.Count > TurnLimit) _turns.RemoveAt(0);
            }
        }

        // Only a new finalized remote utterance can be a question; a correction only updates context.
        if (!transcriptEvent.IsMicrophone && finalized && transcriptEvent.EventType == TranscriptEventType.FinalTranscript &&
            await DetectAsync(text, context, cancellationToken) is { } detection)
        {
            // StartQuestion returns at once and leaves the answer to its own task, so the loop
            // moves on.
            StartQuestion(text, detection, context);
        }

        // Raised for every event, question or not, so the status lines refresh.
        OnStateChanged();
    }

    /// <summary>
    /// A successful provider result decides alone, even when it finds no question. Only an
    /// unsuccessful result or an exception falls back to the local rule.
    /// </summary>
    private async Task<Detection?> DetectAsync(string text, IReadOnlyList<ConversationTurn> context, CancellationToken cancellationToken)
    {
        if (_analysisProvider is not null)
        {
            try
            {
                var result = await _analysisProvider.AnalyzeAsync(new QuestionAnalysisRequest(text, context), cancellationToken);
                if (result.IsSuccess)
                {
                    // A question claimed with a blank normalized text counts as no question, and
                    // the local rule is not tried.
                    return result.ContainsActionableQuestion && !string.IsNullOrWhiteSpace(result.NormalizedQuestion)
                        ? new Detection(result.NormalizedQuestion.Trim(), result.RequestedSubtopics, result.ContextHint)
                        : null;
                }

                AddDiagnostic($"Question analysis unavailable ({result.Reason}); local rule used.");
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only while no cancellation is requested; during shutdown the exception
                // goes on to ProcessAsync instead.
                AddDiagnostic($"Question analysis failed ({exception.Message}); local rule used.");
            }
        }

        return DetectLocally(text);
    }

    /// <summary>
    /// The local rule: the last sentence that ends in a question mark or opens like a question is the
    /// question; earlier sentences are small talk. Phrases that point back make it a follow-up.
    /// </summary>
    private static Detection? DetectLocally(string text)
    {
        // The text "Thanks for coming. Tell me about yourself." splits into two sentences. The
        // second is chosen because it opens with "tell me".
        var question = SentenceBreak().Split(text).LastOrDefault(sentence =>
            sentence.EndsWith('?') || QuestionOpeners.Any(opener => OpensWith(sentence, opener)));
        // No sentence qualifies, so the utterance is not a question.
        if (question is null)
        {
            return null;
        }

        var followUp = FollowUpCues.Any(cue => text.Contains(cue, StringComparison.OrdinalIgnoreCase));
        // Local detection never supplies subtopics. The chosen sentence, with its end punctuation,
        // becomes the actionable text.
        return new Detection(question, [], followUp ? QuestionContextHint.FollowUp : QuestionContextHint.Standalone);
    }

    /// <summary>
    /// Equal length means the sentence is only the opener. Otherwise the next character must not be
    /// a letter, so "How?" matches "how" and "However" does not.
    /// </summary>
    private static bool OpensWith(string sentence, string opener) =>
        sentence.StartsWith(opener, StringComparison.OrdinalIgnoreCase) &&
        (sentence.Length == opener.Length || !char.IsLetter(sentence[opener.Length]));

    /// <summary>
    /// Runs entirely under _gate, so readers see the previous question abandoned, the new one added
    /// and its answer task registered together.
    /// </summary>
    private void StartQuestion(string originalText, Detection detection, IReadOnlyList<ConversationTurn> context)
    {
        lock (_gate)
        {
            var previous = _questions.LastOrDefault();
            // Only an open previous question is abandoned. A Complete one keeps its state and can
            // still be linked as a follow-up.
            if (IsOpen(previous))
            {
                // At this point _latestAnswer belongs to the previous question, because each new
                // question replaces it.
                _latestAnswer?.Cancel();
                // Once a question is Abandoned, any later Update from its answer task returns
                // false, so a late chunk cannot overwrite it.
                Replace(previous! with { State = QuestionState.Abandoned });
                AddDiagnosticNoLock($"Q{previous!.DetectionSequence} abandoned for a newer question.");
            }

            // A follow-up hint needs a previous question to link to, so the first question is
            // always standalone.
            var followUp = detection.Hint == QuestionContextHint.FollowUp && previous is not null;
            // Sequence is the list count plus one, so numbering starts at 1 and abandoned
            // questions keep their numbers.
            var question = new DetectedQuestion(
                $"question_{Guid.NewGuid():N}",
                _questions.Count + 1,
                originalText,
                detection.ActionableText,
                followUp ? QuestionKind.CandidateFollowUp : QuestionKind.Standalone,
                followUp ? previous!.Id : null,
                detection.Subtopics,
                string.Empty,
                AnswerSource.None,
                null,
                QuestionState.Detected,
                new QuestionMetrics(null));
            _questions.Add(question);
            _status = $"Question {question.DetectionSequence} detected.";
            // Linked to _shutdown, so disposal cancels it as well as a newer question does.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            _latestAnswer = cancellation;
            // The clock starts at detection, so the time to the first sentence includes
            // prepared-answer matching and context retrieval.
            var detectedAt = _clock.Elapsed;
            // Captures the linked question's current text for the answer request.
            var linkedText = followUp ? previous!.ActionableQuestionText : null;
            // Task.Run keeps answering off the event loop. The task is recorded so DisposeAsync
            // can await it.
            _answering.Add(Task.Run(() => AnswerAsync(question, detection.Hint, linkedText, context, detectedAt, cancellation.Token)));
        }
    }

    /// <summary>
    /// Prepared answers are tried first, and the provider is streamed only when nothing matches.
    /// Every write goes through Update, and streaming stops as soon as Update reports the question
    /// closed.
    /// </summary>
    private async Task AnswerAsync(
        DetectedQuestion question,
        QuestionContextHint hint,
        string? linkedQuestionText,
        IReadOnlyList<ConversationTurn> context,
        TimeSpan detectedAt,
        CancellationToken cancellationToken)
    {
        // Matching gets only the interviewer's side; the user's own speech is left out.
        var remoteContext = context.Where(turn => turn.Source == AudioSource.RemoteAudio).ToArray();
        try
        {
            var match = await _preparedAnswers.MatchAsync(
                _profile.Id,
                question.ActionableQuestionText,
                question.OriginalText,
                question.RequestedSubtopics,
                hint,
                remoteContext,
                _meaningBasedMatching,
                PreparedAnswerMatchPurpose.Live,
                PreparedAnswerSemanticCancellationSource.Caller,
                cancellationToken);
            if (match.IsMatch)
            {
                // A prepared answer completes the question at once, so its metric is the time
                // until the match was found.
                Update(question.Id, "Answer ready from a prepared answer.", q => q with
                {
                    AnswerText = match.ExactAnswer,
                    AnswerSource = AnswerSource.PreparedAnswer,
                    Match = match,
                    State = QuestionState.Complete,
                    Metrics = new QuestionMetrics(MillisecondsSince(detectedAt))
                });
                return;
            }

            var request = await BuildAnswerRequestAsync(question, hint, linkedQuestionText, context, cancellationToken);
            var answer = new StringBuilder();
            double? firstSentenceMs = null;
            // Each chunk re-publishes the whole answer so far, so the shown text always matches
            // what has streamed.
            await foreach (var chunk in _answerProvider.StreamAnswerAsync(request, cancellationToken))
            {
                answer.Append(chunk.Text);
                // Set only once. "Sure. I" sets it because the '.' is followed by a space, while
                // "Sure." alone does not.
                firstSentenceMs ??= HasSpeakableSentence(answer) ? MillisecondsSince(detectedAt) : null;
                var text = answer.ToString();
                var metrics = new QuestionMetrics(firstSentenceMs);
                // False means a newer question abandoned this one, and the rest of the stream is
                // not read.
                if (!Update(question.Id, "AI answer streaming.", q => q with
                    {
                        AnswerText = text,
                        AnswerSource = AnswerSource.AiGenerated,
                        State = QuestionState.ResponseReady,
                        Metrics = metrics
                    }))
                {
                    return;
                }
            }

            // An answer without sentence punctuation becomes speakable only once it is whole.
            firstSentenceMs ??= answer.Length > 0 ? MillisecondsSince(detectedAt) : null;
            // Keeps the streamed text and changes only source, state and metric. An empty stream
            // ends with source None, which the snapshot shows as no answer.
            Update(question.Id, answer.Length > 0 ? "AI answer complete." : "The answer provider returned no text.", q => q with
            {
                AnswerSource = answer.Length > 0 ? AnswerSource.AiGenerated : AnswerSource.None,
                State = QuestionState.Complete,
                Metrics = new QuestionMetrics(firstSentenceMs)
            });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Abandoned for a newer question, or the session ended.
        }
        catch (Exception exception)
        {
            // Catches failures from matching, context retrieval and streaming alike, apart from
            // this task's own cancellation.
            AddDiagnostic($"Q{question.DetectionSequence} answer failed: {exception.Message}");
            // Any partly streamed text is cleared, so the snapshot shows the no-answer message
            // rather than a fragment.
            Update(question.Id, "Answer unavailable: the answer provider failed.", q => q with
            {
                AnswerText = string.Empty,
                AnswerSource = AnswerSource.None,
                State = QuestionState.Complete
            });
        }
    }

    private async Task<AnswerGenerationRequest> BuildAnswerRequestAsync(
        DetectedQuestion question,
        QuestionContextHint hint,
        string? linkedQuestionText,
        IReadOnlyList<ConversationTurn> context,
        CancellationToken cancellationToken)
    {
        var retrieved = await _dataStore.RetrievePersonalContextAsync(
            new PersonalContextRetrievalRequest(_profile.Id, question.ActionableQuestionText), cancellationToken);
        ConversationTurn[] suggestions;
        lock (_gate)
        {
            // Other questions' answers become assistant suggestions, including partial text kept
            // by abandoned questions. Only the last eight in detection order are sent.
            suggestions = _questions
                .Where(q => q.Id != question.Id && q.AnswerText.Length > 0)
                .Select(q => new ConversationTurn(null, TruthStrength.AssistantSuggestion, q.AnswerText))
                .TakeLast(8)
                .ToArray();
        }

        // The description field joins the profile description and job description with a newline
        // and skips blank parts. Microphone and remote turns are both taken from the context
        // captured before the utterance, and style preferences are left null.
        return new AnswerGenerationRequest(
            QuestionText: question.ActionableQuestionText,
            OriginalInterviewerText: question.OriginalText,
            RequestedSubtopics: question.RequestedSubtopics,
            QuestionKind: question.Kind,
            LinkedQuestionText: linkedQuestionText,
            MeetingProfileName: _profile.DisplayName,
            MeetingProfileDescription: string.Join(Environment.NewLine,
                new[] { _profile.Description, _profile.JobDescription }.Where(part => !string.IsNullOrWhiteSpace(part))),
            AnswerLengthPreference: _profile.AnswerLengthPreference,
            AnswerStylePreferences: null,
            PersonalContext: retrieved.Matches
                .Select(match => new PersonalContextSnippet(match.Entry.Category, match.Entry.Title, match.Entry.Content))
                .ToArray(),
            ActualUserSpeech: context.Where(turn => turn.Source == AudioSource.Microphone).ToArray(),
            RemoteAudioContext: context.Where(turn => turn.Source == AudioSource.RemoteAudio).ToArray(),
            AssistantSuggestions: suggestions);
    }

    /// <summary>Applies a change to a question that is still open; false once it was abandoned or finished.</summary>
    private bool Update(string questionId, string status, Func<DetectedQuestion, DetectedQuestion> change)
    {
        // First throws if the id is missing. Every id passed here comes from _questions, whose
        // entries are replaced but never removed.
        lock (_gate)
        {
            var current = _questions.First(q => q.Id == questionId);
            // The question is Abandoned or Complete, so the change is dropped and the status line
            // is left alone.
            if (!IsOpen(current))
            {
                return false;
            }

            Replace(change(current));
            _status = status;
        }

        // Raised after the lock is released, so handlers may call GetSnapshot.
        OnStateChanged();
        return true;
    }

    /// <summary>
    /// Swaps in the new record at the same index; callers already hold _gate.
    /// </summary>
    private void Replace(DetectedQuestion question) =>
        _questions[_questions.FindIndex(q => q.Id == question.Id)] = question;

    private void AddDiagnostic(string message)
    {
        lock (_gate) AddDiagnosticNoLock(message);
    }

    private void AddDiagnosticNoLock(string message)
    {
        // Prefixes the session clock time: 65.3 seconds elapsed prints as 00:01:05.3.
        _diagnostics.Add($"{_clock.Elapsed:hh\\:mm\\:ss\\.f} {message}");
        if (_diagnostics.Count > DiagnosticsLimit) _diagnostics.RemoveAt(0);
    }

    // Raised from the queue and from answer tasks; one at a time, so the snapshots a handler takes
    // (and what it posts or writes from them) keep the order they were taken in.
    private void OnStateChanged()
    {
        lock (_notifyGate) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A detection at 2.0 s and a chunk at 3.25 s give 1250 ms.
    /// </summary>
    private double MillisecondsSince(TimeSpan start) => (_clock.Elapsed - start).TotalMilliseconds;

    private static bool IsOpen(DetectedQuestion? question) =>
        question?.State is QuestionState.Detected or QuestionState.ResponseReady;

    /// <summary>A sentence is speakable once its end mark is followed by more text or the stream.</summary>
    private static bool HasSpeakableSentence(StringBuilder answer)
    {
        // Stops one short of the end because the mark must be followed by whitespace, so a mark
        // that ends the text does not count yet.
        for (var i = 0; i < answer.Length - 1; i++)
        {
            if (answer[i] is '.' or '!' or '?' && char.IsWhiteSpace(answer[i + 1]))
            {
                return true;
            }
        }

        return false;
    }

    private static int SpeakingSeconds(string answer)
    {
        // A null separator array splits on any whitespace; empty text gives 0 words and 0 seconds.
        var words = answer.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        return (int)Math.Ceiling(words / WordsPerSecond);
    }

    /// <summary>
    /// Only a finished or abandoned question with no source gets the fixed message. An abandoned
    /// question with streamed text keeps showing that text.
    /// </summary>
    private static string DisplayAnswer(DetectedQuestion question) =>
        question is { State: QuestionState.Complete or QuestionState.Abandoned, AnswerSource: AnswerSource.None }
            ? "No answer is available for this question."
            : question.AnswerText;

    /// <summary>
    /// Without a source, only a Detected question reads as Preparing; any other state reads as No
    /// answer.
    /// </summary>
    private static string SourceLabel(DetectedQuestion question) => question.AnswerSource switch
    {
        AnswerSource.PreparedAnswer => "Prepared answer",
        AnswerSource.AiGenerated => "AI answer",
        _ => question.State == QuestionState.Detected ? "Preparing" : "No answer"
    };

    /// <summary>
    /// Called from GetSnapshot under _gate, because it searches _questions for the linked question.
    /// </summary>
    private string DescribeQuestion(DetectedQuestion question)
    {
        var parts = new List<string> { $"Q{question.DetectionSequence}" };
        // A null LinkedQuestionId matches no question, so the question reads as standalone.
        var linked = _questions.FirstOrDefault(q => q.Id == question.LinkedQuestionId);
        parts.Add(linked is null ? "Standalone" : $"Follow-up to Q{linked.DetectionSequence}");
        if (question.RequestedSubtopics.Count > 0) parts.Add("Covers: " + string.Join(", ", question.RequestedSubtopics));
        // Match is set only for prepared answers here; a confidence of 0.8734 prints as 0.87.
        parts.Add(question.Match is { } match ? $"{SourceLabel(question)} ({match.MatchMethod}, confidence {match.Confidence:F2})" : SourceLabel(question));
        if (question.Metrics.TimeToFirstSpeakableSentenceMs is { } ms) parts.Add($"First sentence in {ms:F0} ms");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The lookbehind keeps each end mark on the sentence it closes and drops only the whitespace
    /// after it.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial Regex SentenceBreak();

    /// <summary>
    /// What detection hands to StartQuestion: the text to answer, any subtopics, and whether it
    /// follows up.
    /// </summary>
    private sealed record Detection(string ActionableText, IReadOnlyList<string> Subtopics, QuestionContextHint Hint);
}
