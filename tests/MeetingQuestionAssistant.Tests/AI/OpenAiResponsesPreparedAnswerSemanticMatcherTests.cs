using System.Net;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Infrastructure.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.AI;

public sealed class OpenAiResponsesPreparedAnswerSemanticMatcherTests
{
    /// <summary>
    /// The shortlist holds exactly two ids. Any matched or runner-up id in the reply must be one of
    /// these.
    /// </summary>
    private static readonly PreparedAnswerSemanticRequest Request = new(
        "Why do you want to work for our company?",
        "What makes this organization an appealing place to work?",
        [],
        QuestionContextHint.Standalone,
        [
            new PreparedAnswerShortlistItem("pa-company", "Why do you want to work here?", ["Why us?"], "Reusable"),
            new PreparedAnswerShortlistItem("pa-role", "Why do you want this role?", [], "InterviewProfile")
        ],
        [new ConversationTurn(AudioSource.RemoteAudio, TruthStrength.RemoteContext, "Thanks for joining.")]);

    /// <summary>
    /// The id arguments are raw JSON fragments, so a caller can pass an unquoted null.
    /// key_intent_terms contains an empty string, which the matcher is expected to drop.
    /// </summary>
    private static string Decision(string matched = "\"pa-company\"", string runnerUp = "\"pa-role\"", string intent = "Equivalent") =>
        StubHttpHandler.Envelope($$"""
            {"is_match":true,"matched_prepared_answer_id":{{matched}},"confidence":0.91,"intent_equivalence":"{{intent}}",
             "matched_canonical_question":"Why do you want to work here?","matched_variation":"","runner_up_prepared_answer_id":{{runnerUp}},
             "runner_up_confidence":0.2,"reason_code":"same-intent","safe_reason":"Both ask why this company.",
             "key_intent_terms":["company",""],"missing_or_conflicting_intent_terms":[]}
            """);

    private static async Task<(PreparedAnswerSemanticDecision Decision, StubHttpHandler Handler)> MatchAsync(string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = new StubHttpHandler(body, status);
        var matcher = new OpenAiResponsesPreparedAnswerSemanticMatcher(new HttpClient(handler));
        matcher.Configure(StubHttpHandler.Configuration);
        return (await matcher.MatchAsync(Request), handler);
    }

    [Fact]
    public async Task A_decision_on_a_shortlisted_id_is_returned_whole()
    {
        // The default decision names both shortlisted ids, so both the match and the runner-up
        // pass validation.
        var (decision, handler) = await MatchAsync(Decision());

        Assert.True(decision.IsMatch);
        Assert.Equal("pa-company", decision.MatchedPreparedAnswerId);
        Assert.Equal(PreparedAnswerIntentEquivalence.Equivalent, decision.IntentEquivalence);
        Assert.Equal(("pa-role", 0.2), (decision.RunnerUpPreparedAnswerId, decision.RunnerUpConfidence));
        // The empty term from the reply has been removed.
        Assert.Equal(["company"], decision.KeyIntentTerms);

        // Input is the parsed JSON object the matcher sent, so the request shape can be checked
        // field by field.
        var input = handler.Input;
        Assert.Equal("Standalone", input.GetProperty("context_hint").GetString());
        Assert.Equal(["pa-company", "pa-role"], input.GetProperty("shortlist").EnumerateArray()
            .Select(item => item.GetProperty("prepared_answer_id").GetString()));
        Assert.Equal("Thanks for joining.", input.GetProperty("recent_remote_context")[0].GetString());
    }

    /// <summary>
    /// Rows: the matched id is outside the shortlist; the runner-up is outside it; the intent is in
    /// the wrong case. A wrong-case intent is treated as malformed output, so the intent value is
    /// compared case-sensitively.
    /// </summary>
    [Theory]
    [InlineData("\"pa-invented\"", "\"pa-role\"", "Equivalent", "invalid-id")]
    [InlineData("\"pa-company\"", "\"pa-other\"", "Equivalent", "invalid-runner-up-id")]
    [InlineData("\"pa-company\"", "null", "equivalent", "malformed-output")]
    public async Task Ids_outside_the_shortlist_or_unknown_intents_give_no_match(string matched, string runnerUp, string intent, string reasonCode)
    {
        var (decision, _) = await MatchAsync(Decision(matched, runnerUp, intent));

        // A rejected reply yields no match even though the model said is_match true.
        Assert.False(decision.IsMatch);
        Assert.Null(decision.MatchedPreparedAnswerId);
        Assert.Equal(reasonCode, decision.ReasonCode);
    }

    [Fact]
    public async Task A_reasoning_item_before_the_message_is_skipped()
    {
        // With a reasoning item placed first in the output array, the decision must still be found
        // in the message item.
        var (decision, _) = await MatchAsync(StubHttpHandler.WithReasoningItem(Decision()));

        Assert.Equal(("pa-company", true), (decision.MatchedPreparedAnswerId, decision.IsMatch));
    }

    [Fact]
    public async Task A_failed_or_unreachable_request_gives_no_match()
    {
        // A non-success status and a thrown HttpRequestException both become "http-failure"
        // instead of an exception.
        var (decision, _) = await MatchAsync("{}", HttpStatusCode.BadGateway);
        Assert.Equal(("http-failure", false), (decision.ReasonCode, decision.IsMatch));

        var offline = new OpenAiResponsesPreparedAnswerSemanticMatcher(new HttpClient(new UnreachableHandler()));
        offline.Configure(StubHttpHandler.Configuration);
        decision = await offline.MatchAsync(Request);
        Assert.Equal(("http-failure", false), (decision.ReasonCode, decision.IsMatch));
    }

    /// <summary>
    /// Fails before any response exists, as when the host cannot be reached.
    /// </summary>
    private sealed class UnreachableHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => throw new HttpRequestException("No route to host.");
    }
}
