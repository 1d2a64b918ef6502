using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class PreparedAnswerMatchingServiceTests : IAsyncLifetime
{
    private const string Paraphrase = "What makes this organization an appealing place for you?";
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mqa_{Guid.NewGuid():N}", "store.db");
    private readonly WinSqliteMeetingDataStore _store;
    private string _whyCompanyId = "";

    public PreparedAnswerMatchingServiceTests() => _store = new(_path);

    public async Task InitializeAsync()
    {
        await _store.InitializeAsync();
        await _store.UpsertMeetingProfileAsync(new("p1", "Acme", "Engineer", "", "", "", "Standard", true, "", true));
        await _store.UpsertPreparedAnswerAsync(new(null, PreparedAnswerScope.Reusable, null, "Why do you want to work for us?", "Your mission.", "", [], true, ["Why this company?"]));
        await _store.UpsertPreparedAnswerAsync(new(null, PreparedAnswerScope.InterviewProfile, "p1", "Tell me about a conflict with a coworker.", "We talked it out.", "", [], true, []));
        await _store.UpsertPreparedAnswerAsync(new(null, PreparedAnswerScope.InterviewProfile, "p1", "What is your salary expectation?", "Market rate.", "", [], false, []));
        _whyCompanyId = (await _store.ListPreparedAnswersAsync("p1")).Single(x => x.ExactAnswer == "Your mission.").Id;
    }

    public Task DisposeAsync()
    {
        Directory.Delete(Path.GetDirectoryName(_path)!, true);
        return Task.CompletedTask;
    }

    private Task<PreparedAnswerMatchResult> MatchAsync(IPreparedAnswerSemanticMatcher? matcher, string question = Paraphrase, bool meaningBased = true, CancellationToken token = default)
        => new PreparedAnswerMatchingService(_store, matcher, TimeSpan.FromMilliseconds(200))
            .MatchAsync("p1", question, "", null, QuestionContextHint.Unknown, null, meaningBased,
                PreparedAnswerMatchPurpose.Test, PreparedAnswerSemanticCancellationSource.None, token);

    private PreparedAnswerSemanticDecision Decision(string? id, PreparedAnswerIntentEquivalence equivalence = PreparedAnswerIntentEquivalence.Equivalent, double confidence = 0.9)
        => new(true, id, confidence, equivalence, "Why do you want to work for us?", "", null, 0.2, "equivalent", "Same intent.", [], []);

    [Fact]
    public async Task A_local_match_is_used_without_asking_the_semantic_matcher()
    {
        var matcher = new FakeMatcher(_ => throw new InvalidOperationException("not expected"));

        var result = await MatchAsync(matcher, "why this company");

        Assert.Equal((true, PreparedAnswerMatchMethod.NormalizedAlternate, "Your mission.", "Why this company?"),
            (result.IsMatch, result.MatchMethod, result.ExactAnswer, result.MatchedPhrase));
        Assert.False(result.SemanticCallUsed);
    }

    [Fact]
    public async Task A_paraphrase_is_matched_by_meaning_from_a_shortlist_of_enabled_answers()
    {
        var matcher = new FakeMatcher(_ => Decision(_whyCompanyId));

        var result = await MatchAsync(matcher);

        Assert.Equal((true, PreparedAnswerMatchMethod.MeaningBased, _whyCompanyId, "Your mission.", "Why do you want to work for us?"),
            (result.IsMatch, result.MatchMethod, result.PreparedAnswerId, result.ExactAnswer, result.MatchedPhrase));
        Assert.Equal((0.9, 0.7, "Equivalent"), (result.Confidence, Math.Round(result.RunnerUpMargin, 2), result.ProviderAssessment));
        var request = Assert.Single(matcher.Requests);
        Assert.Equal(Paraphrase, request.ActionableQuestion);
        Assert.Equal(["InterviewProfile", "Reusable"], request.Shortlist.Select(x => x.Scope).Order());
        Assert.Equal(2, result.ShortlistSize);
    }

    [Theory]
    [InlineData("prepared_invented", PreparedAnswerIntentEquivalence.Equivalent, 0.95, "id-not-offered")]
    [InlineData(null, PreparedAnswerIntentEquivalence.CloselyRelatedButDifferent, 0.95, "intent-not-equivalent")]
    [InlineData(null, PreparedAnswerIntentEquivalence.Equivalent, 0.5, "low-confidence")]
    public async Task A_semantic_match_is_rejected_unless_it_names_an_offered_id_with_equal_intent_and_confidence(string? id, PreparedAnswerIntentEquivalence equivalence, double confidence, string reason)
    {
        var result = await MatchAsync(new FakeMatcher(_ => Decision(id ?? _whyCompanyId, equivalence, confidence)));

        Assert.Equal((false, PreparedAnswerMatchMethod.None, "", reason), (result.IsMatch, result.MatchMethod, result.ExactAnswer, result.ReasonCode));
        Assert.NotEmpty(result.RejectionGate);
        Assert.True(result.ProviderRequestCompleted);
    }

    [Fact]
    public async Task A_provider_no_match_keeps_its_reason()
    {
        var result = await MatchAsync(new FakeMatcher(_ => PreparedAnswerSemanticDecision.NoMatch("http-failure", "Unavailable.")));

        Assert.Equal((false, "http-failure", "Unavailable.", ""), (result.IsMatch, result.ReasonCode, result.SafeReason, result.RejectionGate));
    }

    [Theory]
    [InlineData(false, true, "meaning-based-off")]
    [InlineData(true, false, "no-semantic-matcher")]
    public async Task Without_meaning_based_matching_no_provider_is_asked(bool enabled, bool hasMatcher, string reason)
    {
        var matcher = new FakeMatcher(_ => throw new InvalidOperationException("not expected"));

        var result = await MatchAsync(hasMatcher ? matcher : null, meaningBased: enabled);

        Assert.Equal((false, reason, false), (result.IsMatch, result.ReasonCode, result.SemanticCallUsed));
    }

    [Fact]
    public async Task A_slow_provider_times_out_and_a_throwing_one_falls_through()
    {
        // The slow matcher ignores its token, so only the service's own bound can stop it.
        var slow = await MatchAsync(new FakeMatcher(_ => { Thread.Sleep(2000); return Decision(_whyCompanyId); }));
        var failing = await MatchAsync(new FakeMatcher(_ => throw new HttpRequestException("down")));

        Assert.Equal((false, PreparedAnswerSemanticCancellationSource.Timeout, "semantic-timeout", true, false),
            (slow.IsMatch, slow.CancellationSource, slow.ReasonCode, slow.ProviderRequestStarted, slow.ProviderRequestCompleted));
        Assert.True(slow.TotalDurationMs < 1500);
        Assert.Equal((false, "semantic-error"), (failing.IsMatch, failing.ReasonCode));
    }

    [Fact]
    public async Task A_caller_cancellation_is_labelled_as_the_callers()
    {
        using var cancellation = new CancellationTokenSource();
        var matcher = new FakeMatcher(_ => { cancellation.Cancel(); return Decision(_whyCompanyId); }, honourToken: true);

        var result = await MatchAsync(matcher, token: cancellation.Token);

        Assert.Equal((false, PreparedAnswerSemanticCancellationSource.Caller, "semantic-cancelled"), (result.IsMatch, result.CancellationSource, result.ReasonCode));
    }

    private sealed class FakeMatcher(Func<PreparedAnswerSemanticRequest, PreparedAnswerSemanticDecision> decide, bool honourToken = false) : IPreparedAnswerSemanticMatcher
    {
        public List<PreparedAnswerSemanticRequest> Requests { get; } = [];

        public async Task<PreparedAnswerSemanticDecision> MatchAsync(PreparedAnswerSemanticRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            await Task.Yield();
            var decision = decide(request);
            if (honourToken)
                cancellationToken.ThrowIfCancellationRequested();
            return decision;
        }
    }
}
