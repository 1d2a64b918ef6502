/*
 * Runs PreparedAnswerMatchingService against a SQLite store seeded with prepared answers. The
 * service first tries a local text match and falls back to a semantic matcher only when
 * meaning-based matching is enabled and a matcher is present. A semantic decision is accepted only
 * if it names an offered answer id, with equivalent intent and enough confidence. Timeouts,
 * exceptions and caller cancellation each produce their own reason code.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using MeetingQuestionAssistant.Infrastructure.AI;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using MeetingQuestionAssistant.Tests.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class PreparedAnswerMatchingServiceTests : IAsyncLifetime
{
    /// <summary>
    /// The paraphrase shares no wording with any stored question or alternate, so it can only be
    /// matched by meaning.
    /// </summary>
    private const string Paraphrase = "What makes this organization an appealing place for you?";
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mqa_{Guid.NewGuid():N}", "store.db");
    private readonly WinSqliteMeetingDataStore _store;
    /// <summary>
    /// The store assigns the ids, so the id of the "why this company" answer is read back after
    /// seeding.
    /// </summary>
    private string _whyCompanyId = "";

    public PreparedAnswerMatchingServiceTests() => _store = new(_path);

    public async Task InitializeAsync()
    {
        await _store.InitializeAsync();
        await _store.UpsertMeetingProfileAsync(new("p1", "Acme", "Engineer", "", "", "", "Standard", true, "", true));
        // This is a reusable answer with one alternate phrasing; it is the target for the local
        // and semantic matches.
        await _store.UpsertPreparedAnswerAsync(new(null, PreparedAnswerScope.Reusable, null, "Why do you want to work for us?", "Your mission.", "", [], true, ["Why this company?"]));
        await _store.UpsertPreparedAnswerAsync(new(null, PreparedAnswerScope.InterviewProfile, "p1", "Tell me about a conflict with a coworker.", "We talked it out.", "", [], true, []));
        // Besides the conflict answer above, this profile answer is stored disabled (false).
        await _store.UpsertPreparedAnswerAsync(new(null, PreparedAnswerScope.InterviewProfile, "p1", "What is your salary expectation?", "Market rate.", "", [], false, []));
        // The lookup by profile "p1" also returns the reusable answer, which is how its id is
        // found here.
        _whyCompanyId = (await _store.ListPreparedAnswersAsync("p1")).Single(x => x.ExactAnswer == "Your mission.").Id;
    }

    public Task DisposeAsync()
    {
        Directory.Delete(Path.GetDirectoryName(_path)!, true);
        return Task.CompletedTask;
    }

    // As the test-question page calls it; a test purpose allows the matcher 10 s unless a timeout is given.
    private Task<PreparedAnswerMatchResult> MatchAsync(IPreparedAnswerSemanticMatcher? matcher, string question = Paraphrase, bool meaningBased = true, CancellationToken token = default, TimeSpan? timeout = null)
        => new PreparedAnswerMatchingService(_store, matcher, timeout)
            .MatchAsync("p1", question, "", null, QuestionContextHint.Unknown, null, meaningBased,
                PreparedAnswerMatchPurpose.Test, PreparedAnswerSemanticCancellationSource.None, token);

    /// <summary>
    /// Builds an accepted-looking decision with runner-up confidence 0.2. The tests override the
    /// id, equivalence or confidence to trip one gate at a time.
    /// </summary>
    private PreparedAnswerSemanticDecision Decision(string? id, PreparedAnswerIntentEquivalence equivalence = PreparedAnswerIntentEquivalence.Equivalent, double confidence = 0.9)
        => new(true, id, confidence, equivalence, "Why do you want to work for us?", "", null, 0.2, "equivalent", "Same intent.", [], []);

    [Fact]
    public async Task A_local_match_is_used_without_asking_the_semantic_matcher()
    {
        // The matcher throws if it is called, so a successful result proves the local path
        // answered.
        var result = await MatchAsync(new FakeMatcher(_ => throw new InvalidOperationException("not expected")), "why this company");

        // The input "why this company" matches the alternate "Why this company?" after
        // normalization, despite the different case and missing punctuation.
        Assert.Equal((true, PreparedAnswerMatchMethod.NormalizedAlternate, "Your mission.", "Why this company?"),
            (result.IsMatch, result.MatchMethod, result.ExactAnswer, result.MatchedPhrase));
        Assert.False(result.SemanticCallUsed);
    }

    [Fact]
    public async Task A_paraphrase_is_matched_by_meaning_from_a_shortlist_of_enabled_answers()
    {
        var handler = new StubHttpHandler(StubHttpHandler.Envelope($$"""
            {"is_match":true,"matched_prepared_answer_id":"{{_whyCompanyId}}","confidence":0.9,"intent_equivalence":"Equivalent",
             "matched_canonical_question":"Why do you want to work for us?","matched_variation":"","runner_up_prepared_answer_id":null,
             "runner_up_confidence":0.2,"reason_code":"same-intent","safe_reason":"Same intent.","key_intent_terms":[],"missing_or_conflicting_intent_terms":[]}
            """));
        var matcher = new OpenAiResponsesPreparedAnswerSemanticMatcher(new HttpClient(handler));
        matcher.Configure(StubHttpHandler.Configuration);

        var result = await MatchAsync(matcher);

        Assert.Equal((true, PreparedAnswerMatchMethod.MeaningBased, _whyCompanyId, "Your mission.", "Why do you want to work for us?"),
            (result.IsMatch, result.MatchMethod, result.PreparedAnswerId, result.ExactAnswer, result.MatchedPhrase));
        // The runner-up margin is the confidence minus the runner-up confidence: 0.9 − 0.2 = 0.7,
        // rounded to avoid floating-point noise.
        Assert.Equal((0.9, 0.7, "Equivalent"), (result.Confidence, Math.Round(result.RunnerUpMargin, 2), result.ProviderAssessment));
        Assert.Equal(Paraphrase, handler.Input.GetProperty("actionable_question").GetString());
        // The shortlist holds exactly two of the three stored answers, one per scope.
        Assert.Equal(["InterviewProfile", "Reusable"], handler.Input.GetProperty("shortlist").EnumerateArray().Select(x => x.GetProperty("scope").GetString()).Order());
    }

    /// <summary>
    /// Each row breaks exactly one condition. The first names an id that was never offered. The
    /// second reports closely related rather than equivalent intent. The third has confidence 0.5.
    /// </summary>
    [Theory]
    [InlineData("prepared_invented", PreparedAnswerIntentEquivalence.Equivalent, 0.95, "id-not-offered")]
    [InlineData(null, PreparedAnswerIntentEquivalence.CloselyRelatedButDifferent, 0.95, "intent-not-equivalent")]
    [InlineData(null, PreparedAnswerIntentEquivalence.Equivalent, 0.5, "low-confidence")]
    public async Task A_semantic_match_is_rejected_unless_it_names_an_offered_id_with_equal_intent_and_confidence(string? id, PreparedAnswerIntentEquivalence equivalence, double confidence, string reason)
    {
        // A null id in the row means the real offered id is used, so only equivalence or
        // confidence can cause the rejection.
        var result = await MatchAsync(new FakeMatcher(_ => Task.FromResult(Decision(id ?? _whyCompanyId, equivalence, confidence))));

        Assert.Equal((false, PreparedAnswerMatchMethod.None, "", reason), (result.IsMatch, result.MatchMethod, result.ExactAnswer, result.ReasonCode));
        Assert.NotEmpty(result.RejectionGate);
        // These rejections happen after the provider answered, which is why the request counts as
        // completed and a rejection gate is named.
        Assert.True(result.ProviderRequestCompleted);
    }

    [Fact]
    public async Task A_provider_no_match_keeps_its_reason()
    {
        // When the provider itself reports no match, its reason code and safe reason pass through,
        // and no gate is named.
        var result = await MatchAsync(new FakeMatcher(_ => Task.FromResult(PreparedAnswerSemanticDecision.NoMatch("http-failure", "Unavailable."))));

        Assert.Equal((false, "http-failure", "Unavailable.", ""), (result.IsMatch, result.ReasonCode, result.SafeReason, result.RejectionGate));
    }

    [Theory]
    [InlineData(false, true, "meaning-based-off")]
    [InlineData(true, false, "no-semantic-matcher")]
    public async Task Without_meaning_based_matching_no_provider_is_asked(bool enabled, bool hasMatcher, string reason)
    {
        // In both rows the provider is never reached, so SemanticCallUsed stays false.
        var result = await MatchAsync(hasMatcher ? new FakeMatcher(_ => throw new InvalidOperationException("not expected")) : null, meaningBased: enabled);

        Assert.Equal((false, reason, false), (result.IsMatch, result.ReasonCode, result.SemanticCallUsed));
    }

    [Fact]
    public async Task A_slow_provider_times_out_and_a_throwing_one_falls_through()
    {
        // The slow matcher never answers and ignores its token, so only the service's own bound can stop it.
        var slow = await MatchAsync(new FakeMatcher(_ => new TaskCompletionSource<PreparedAnswerSemanticDecision>().Task), timeout: TimeSpan.FromMilliseconds(50))
            .WaitAsync(TimeSpan.FromSeconds(30));
        var failing = await MatchAsync(new FakeMatcher(_ => throw new HttpRequestException("down")));

        // A timeout is recorded as started but not completed, with the Timeout cancellation
        // source.
        Assert.Equal((false, PreparedAnswerSemanticCancellationSource.Timeout, "semantic-timeout", true, false),
            (slow.IsMatch, slow.CancellationSource, slow.ReasonCode, slow.ProviderRequestStarted, slow.ProviderRequestCompleted));
        // An HttpRequestException from the matcher becomes a plain non-match with "semantic-error"
        // and does not propagate out of MatchAsync.
        Assert.Equal((false, "semantic-error"), (failing.IsMatch, failing.ReasonCode));
    }

    [Fact]
    public async Task A_caller_cancellation_is_labelled_as_the_callers()
    {
        using var cancellation = new CancellationTokenSource();
        // The matcher cancels the caller's token itself and then observes it, so the cancellation
        // happens during the semantic call.
        var matcher = new FakeMatcher(token =>
        {
            cancellation.Cancel();
            token.ThrowIfCancellationRequested();
            return Task.FromResult(Decision(_whyCompanyId));
        });

        var result = await MatchAsync(matcher, token: cancellation.Token);

        // Because the caller's own token was cancelled, the result is labelled Caller rather than
        // Timeout.
        Assert.Equal((false, PreparedAnswerSemanticCancellationSource.Caller, "semantic-cancelled"), (result.IsMatch, result.CancellationSource, result.ReasonCode));
    }

    /// <summary>
    /// FakeMatcher ignores the request and lets each test decide the outcome, whether a decision,
    /// an exception or a task that never finishes, from the cancellation token alone.
    /// </summary>
    private sealed class FakeMatcher(Func<CancellationToken, Task<PreparedAnswerSemanticDecision>> decide) : IPreparedAnswerSemanticMatcher
    {
        public Task<PreparedAnswerSemanticDecision> MatchAsync(PreparedAnswerSemanticRequest request, CancellationToken cancellationToken = default) => decide(cancellationToken);
    }
}
