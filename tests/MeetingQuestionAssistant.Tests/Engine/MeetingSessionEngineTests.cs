/*
 * Drives MeetingSessionEngine end to end with a real SQLite store seeded with one reusable
 * prepared answer and one reusable note. Its providers are either the OpenAI Responses providers
 * over a fake HTTP handler or small in-process fakes. Transcript events enter through
 * EnqueueTranscriptEventAsync, either directly or through the manual and scenario simulation
 * helpers. The engine handles them in the background, so WaitAsync polls engine.History until a
 * condition holds or ten seconds pass. The tests cover prepared versus AI answers, follow-up
 * linking, failing providers, abandoning an older question, analysis versus the local rule, and
 * the scenario runner.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Engine;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Simulation;
using MeetingQuestionAssistant.Infrastructure.AI;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using MeetingQuestionAssistant.Tests.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Engine;

public sealed class MeetingSessionEngineTests : IAsyncLifetime
{
    /// <summary>
    /// The "Concise" answer length is asserted later to appear in the AI request body.
    /// </summary>
    private static readonly MeetingProfile Profile = new(
        "p1", "Acme \u2014 Engineer", "", true, "Acme", "Engineer", "Build payment systems", "", "", "Concise", false);

    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mqa_{Guid.NewGuid():N}", "store.db");
    private readonly WinSqliteMeetingDataStore _store;

    public MeetingSessionEngineTests() => _store = new(_path);

    public async Task InitializeAsync()
    {
        await _store.InitializeAsync();
        // The first manual question matches this prepared answer exactly, so it is answered
        // without an AI call.
        await _store.UpsertPreparedAnswerAsync(new PreparedAnswerUpsert(
            null, PreparedAnswerScope.Reusable, null, "Why do you want to work here?", "I like what Acme builds.", "Motivation", [], true, []));
        // The note's content is expected inside the AI request for the second question.
        await _store.UpsertPersonalContextEntryAsync(new PersonalContextUpsert(
            null, null, "Experience", "Payments migration", "Led the payments migration project", [], "manual", "", true, PersonalContextScope.Reusable));
    }

    public Task DisposeAsync()
    {
        Directory.Delete(Path.GetDirectoryName(_path)!, true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Manual_session_answers_from_prepared_and_streamed_ai_text_and_links_a_follow_up()
    {
        // Joined as the meeting start joins them. Question analysis and meaning-based matching get a
        // failure here, so the local rule detects the questions and the AI answers them.
        var http = new ResponsesHandler(() => Sse("I led a payments migration. ", "It shipped early."));
        // All three providers share one client and handler, so every request lands in
        // ResponsesHandler, which decides by the Accept header.
        var client = new HttpClient(http);
        var (answers, analysis, matcher) = (new OpenAiResponsesAnswerProvider(client), new OpenAiResponsesQuestionAnalysisProvider(client),
            new OpenAiResponsesPreparedAnswerSemanticMatcher(client));
        answers.Configure(StubHttpHandler.Configuration);
        analysis.Configure(StubHttpHandler.Configuration);
        matcher.Configure(StubHttpHandler.Configuration);
        await using var engine = new MeetingSessionEngine(Profile, _store, answers, analysis, matcher, true, new StopwatchMonotonicClock());
        var manual = new ManualSimulationTranscriptProvider(engine.EnqueueTranscriptEventAsync);

        // The "Hi." in front is kept in OriginalText, while the actionable question is the
        // sentence after it.
        await manual.InjectAsync(AudioSource.Unknown, TranscriptEventType.FinalTranscript, "Hi. Why do you want to work here?");
        // The test waits for each answer to finish before sending the next events, so each
        // question is detected and answered on its own.
        await WaitAsync(engine, h => h.Count == 1 && h[0].State == QuestionState.Complete);
        // Microphone speech creates no question, but it does appear in the later AI request.
        await manual.InjectAsync(AudioSource.Microphone, TranscriptEventType.FinalTranscript, "What I enjoy most is shipping.");
        // A partial transcript does not create a question; only the final version that follows
        // does.
        await manual.InjectAsync(AudioSource.Unknown, TranscriptEventType.PartialTranscript, "Tell me about");
        await manual.InjectAsync(AudioSource.Unknown, TranscriptEventType.FinalTranscript, "Tell me about a project you led.");
        await WaitAsync(engine, h => h.Count == 2 && h[1].State == QuestionState.Complete);
        // "that project" points back to the previous question, which the engine links as a
        // follow-up.
        await manual.InjectAsync(AudioSource.Unknown, TranscriptEventType.FinalTranscript, "What would you do differently in that project?");
        await WaitAsync(engine, h => h.Count == 3 && h[2].State == QuestionState.Complete);

        var (prepared, ai, followUp) = (engine.History[0], engine.History[1], engine.History[2]);
        Assert.Equal(("Why do you want to work here?", AnswerSource.PreparedAnswer, "I like what Acme builds."),
            (prepared.ActionableQuestionText, prepared.AnswerSource, prepared.AnswerText));
        // The prepared match confidence is compared to 1 at two decimal places.
        Assert.Equal(1d, prepared.Match!.Confidence, 2);
        Assert.Equal((AnswerSource.AiGenerated, "I led a payments migration. It shipped early.", QuestionKind.Standalone),
            (ai.AnswerSource, ai.AnswerText, ai.Kind));
        Assert.NotNull(ai.Metrics.TimeToFirstSpeakableSentenceMs);
        Assert.Equal((QuestionKind.CandidateFollowUp, ai.Id), (followUp.Kind, followUp.LinkedQuestionId));
        // The AI request carries the profile's answer length, retrieved context, microphone speech and the earlier answer.
        var request = http.AnswerBodies.First();
        Assert.All(["Concise", "Led the payments migration project", "What I enjoy most is shipping.", "I like what Acme builds."],
            expected => Assert.Contains(expected, request));

        var snapshot = engine.GetSnapshot();
        Assert.Equal(["Hi. Why do you want to work here?", "Tell me about a project you led.", "What would you do differently in that project?"],
            engine.History.Select(q => q.OriginalText));
        // The snapshot's active question is the most recent one, the follow-up.
        Assert.Equal(followUp.Id, snapshot.ActiveQuestionId);
        Assert.Equal((followUp.ActionableQuestionText, followUp.AnswerText), (snapshot.Question, snapshot.Answer));
        Assert.Equal(["Prepared answer", "AI answer", "AI answer"], snapshot.Questions.Select(q => q.AnswerSource));
        Assert.True(snapshot.EstimatedSpeakingSeconds > 0);
    }

    [Fact]
    public async Task Answer_provider_failure_leaves_the_question_answered_by_none_and_the_session_running()
    {
        var calls = 0;
        var http = new ResponsesHandler(() => Interlocked.Increment(ref calls) == 1
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("{\"error\":{\"message\":\"down\"}}") }
            : Sse("Sure."));
        var answers = new OpenAiResponsesAnswerProvider(new HttpClient(http));
        answers.Configure(StubHttpHandler.Configuration);
        await using var engine = new MeetingSessionEngine(Profile, _store, answers, null, null, false, new StopwatchMonotonicClock());

        await engine.EnqueueTranscriptEventAsync(Remote("How do you handle conflict?"));
        await WaitAsync(engine, h => h.Count == 1 && h[0].State == QuestionState.Complete);
        await engine.EnqueueTranscriptEventAsync(Remote("How do you test your code?"));
        await WaitAsync(engine, h => h.Count == 2 && h[1].State == QuestionState.Complete);

        // The failed question still reaches Complete, with AnswerSource.None and empty text, and
        // the next question is answered as normal.
        Assert.Equal([(AnswerSource.None, ""), (AnswerSource.AiGenerated, "Sure.")], engine.History.Select(q => (q.AnswerSource, q.AnswerText)));
        // The diagnostic names the question by its number, Q1.
        Assert.Contains(engine.GetSnapshot().Diagnostics, line => line.Contains("Q1 answer failed"));
    }

    [Fact]
    public async Task A_newer_question_abandons_an_unanswered_older_one()
    {
        // This is completed once the first answer request is in flight, so the second question
        // arrives while the first is unanswered.
        var firstStarted = new TaskCompletionSource();
        var answers = new FakeAnswers(async (request, token) =>
        {
            if (request.QuestionText.StartsWith("Describe"))
            {
                firstStarted.SetResult();
                // The delay ends only when the token is cancelled, so the first question can only
                // finish by being abandoned.
                await Task.Delay(Timeout.Infinite, token);
            }
            return "Short answer.";
        });
        await using var engine = new MeetingSessionEngine(Profile, _store, answers, null, null, false, new StopwatchMonotonicClock());

        await engine.EnqueueTranscriptEventAsync(Remote("Describe your last team."));
        // The five-second limit fails the test if the first answer never starts.
        await firstStarted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await engine.EnqueueTranscriptEventAsync(Remote("Where do you see yourself in five years?"));
        await WaitAsync(engine, h => h.Count == 2 && h[1].State == QuestionState.Complete);

        Assert.Equal([(QuestionState.Abandoned, ""), (QuestionState.Complete, "Short answer.")],
            engine.History.Select(q => (q.State, q.AnswerText)));
    }

    [Fact]
    public async Task Analysis_provider_decides_when_it_answers_and_the_local_rule_takes_over_when_it_throws()
    {
        // Two exact texts get scripted results; any other text throws, which pushes the engine
        // onto its local rule.
        var analysis = new FakeAnalysis(text => text switch
        {
            "I'd love to hear about your leadership style" => new QuestionAnalysisResult(
                true, "What is your leadership style?", ["examples"], QuestionContextHint.FollowUp, 0.9, "asks", text),
            "Can you hear me?" => new QuestionAnalysisResult(false, "", [], QuestionContextHint.Unknown, 0.9, "audio check", text),
            _ => throw new HttpRequestException("offline")
        });
        await using var engine = new MeetingSessionEngine(
            Profile, _store, new FakeAnswers((_, _) => Task.FromResult("Ok.")), analysis, null, false, new StopwatchMonotonicClock());

        // This line ends in "?", yet the analysis result rejects it as a question, so it adds
        // nothing to History.
        await engine.EnqueueTranscriptEventAsync(Remote("Can you hear me?"));
        // This sentence has no "?", but the analysis marks it as a question and supplies the
        // rewritten question text.
        await engine.EnqueueTranscriptEventAsync(Remote("I'd love to hear about your leadership style"));
        await WaitAsync(engine, h => h.Count == 1 && h[0].State == QuestionState.Complete);
        // This text reaches the throwing branch, so the local rule keeps the question sentence and
        // drops "Great."
        await engine.EnqueueTranscriptEventAsync(Remote("Great. How do you mentor juniors?"));
        await WaitAsync(engine, h => h.Count == 2 && h.All(q => q.State == QuestionState.Complete));

        var (analysed, local) = (engine.History[0], engine.History[1]);
        // With no earlier question a follow-up hint has nothing to link to.
        Assert.Equal(("What is your leadership style?", QuestionKind.Standalone, "examples"),
            (analysed.ActionableQuestionText, analysed.Kind, Assert.Single(analysed.RequestedSubtopics)));
        Assert.Equal("How do you mentor juniors?", local.ActionableQuestionText);
    }

    [Theory]
    [InlineData("Walk me through your resume", "Walk me through your resume")]
    [InlineData("However, we mostly use Go.", null)]
    public async Task Local_rule_finds_the_question_sentence_in_remote_speech(string heard, string? expected)
    {
        await using var engine = new MeetingSessionEngine(
            Profile, _store, new FakeAnswers((_, _) => Task.FromResult("Ok.")), null, null, false, new StopwatchMonotonicClock());

        await engine.EnqueueTranscriptEventAsync(Remote(heard));
        // "Is that clear?" serves as a marker: once it is in History, the first event has been
        // handled and the test can check what it added.
        await engine.EnqueueTranscriptEventAsync(Remote("Is that clear?"));
        await WaitAsync(engine, h => h.Any(q => q.ActionableQuestionText == "Is that clear?"));

        Assert.Equal(expected is null ? ["Is that clear?"] : [expected, "Is that clear?"],
            engine.History.Select(q => q.ActionableQuestionText));
    }

    [Fact]
    public async Task Scenario_runner_plays_the_built_in_interview_into_the_engine_and_can_be_cancelled()
    {
        await using var engine = new MeetingSessionEngine(
            Profile, _store, new FakeAnswers((_, _) => Task.FromResult("Ok.")), null, null, false, new StopwatchMonotonicClock());
        var played = new List<TranscriptEvent>();
        // Each played event is recorded under a lock and forwarded to the engine. The small last
        // value lets the run finish quickly, while 1d below keeps a runner busy long enough to
        // cancel.
        var runner = new ScenarioSimulationRunner(async (e, token) =>
        {
            lock (played) played.Add(e);
            await engine.EnqueueTranscriptEventAsync(e, token);
        }, null, 0.0005);

        await runner.StartAsync();
        await WaitAsync(engine, _ => !runner.IsRunning);
        // The built-in scenario yields five questions.
        await WaitAsync(engine, h => h.Count == 5);

        // Every remote final event becomes exactly one question, in the order it was played.
        Assert.Equal(played.Where(e => e is { IsMicrophone: false, EventType: TranscriptEventType.FinalTranscript }).Select(e => e.Text),
            engine.History.Select(q => q.OriginalText));
        Assert.Contains(played, e => e.IsMicrophone);
        var followUp = Assert.Single(engine.History, q => q.Kind == QuestionKind.CandidateFollowUp);
        // DetectionSequence starts at 1, so index sequence - 2 is the question just before the
        // follow-up; for sequence 4 that is History[2].
        Assert.Equal(engine.History[followUp.DetectionSequence - 2].Id, followUp.LinkedQuestionId);

        var slow = new ScenarioSimulationRunner((_, _) => ValueTask.CompletedTask, null, 1d);
        await slow.StartAsync();
        Assert.True(slow.IsRunning);
        await slow.CancelAsync();
        // After cancelling, the runner is stopped and reports exactly one started run.
        Assert.Equal((false, 1), (slow.IsRunning, slow.StartedRunCount));
    }

    /// <summary>
    /// Each event is a final transcript from remote audio with a fresh id.
    /// </summary>
    private static TranscriptEvent Remote(string text) =>
        new(TranscriptEventType.FinalTranscript, AudioSource.RemoteAudio, text, Guid.NewGuid().ToString("N"), "TEST");

    private static async Task WaitAsync(MeetingSessionEngine engine, Func<IReadOnlyList<DetectedQuestion>, bool> done)
    {
        // Polling every 10 ms until the deadline keeps slow machines from failing while still
        // ending a hung test.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done(engine.History))
        {
            Assert.True(DateTime.UtcNow < deadline, "The engine did not reach the expected state in time.");
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// The body holds one response.output_text.delta event per delta followed by [DONE]. Each delta
    /// is placed into the JSON unescaped, so the test strings contain no quotes or backslashes.
    /// </summary>
    private static HttpResponseMessage Sse(params string[] deltas) => new(HttpStatusCode.OK)
    {
        Content = new StringContent(string.Concat(deltas.Select(d =>
            $"data: {{\"type\":\"response.output_text.delta\",\"delta\":\"{d}\"}}\n\n")) + "data: [DONE]\n\n", Encoding.UTF8, "text/event-stream")
    };

    private sealed class ResponsesHandler(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        public ConcurrentQueue<string> AnswerBodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only answer requests stream; the others fail as when their service is down.
            if (!request.Headers.Accept.Any(x => x.MediaType == "text/event-stream"))
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            // The request body is stored before the response is built, so a test can inspect
            // requests even when the response is an error.
            AnswerBodies.Enqueue(await request.Content!.ReadAsStringAsync(cancellationToken));
            return answer();
        }
    }

    /// <summary>
    /// The whole answer arrives as a single stream chunk once the delegate completes.
    /// </summary>
    private sealed class FakeAnswers(Func<AnswerGenerationRequest, CancellationToken, Task<string>> answer) : IAnswerGenerationProvider
    {
        public async IAsyncEnumerable<AnswerStreamChunk> StreamAnswerAsync(
            AnswerGenerationRequest request, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            yield return new AnswerStreamChunk(await answer(request, cancellationToken));
        }
    }

    private sealed class FakeAnalysis(Func<string, QuestionAnalysisResult> analyze) : IQuestionAnalysisProvider
    {
        /// <summary>
        /// Only CurrentTranscript reaches the delegate, and an exception it throws escapes
        /// AnalyzeAsync directly instead of coming back as a faulted task.
        /// </summary>
        public Task<QuestionAnalysisResult> AnalyzeAsync(QuestionAnalysisRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(analyze(request.CurrentTranscript));
    }
}
