using System.Net;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Infrastructure.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.AI;

public sealed class OpenAiResponsesQuestionAnalysisProviderTests
{
    private static (OpenAiResponsesQuestionAnalysisProvider Provider, StubHttpHandler Handler) Create(string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = new StubHttpHandler(body, status);
        var provider = new OpenAiResponsesQuestionAnalysisProvider(new HttpClient(handler));
        provider.Configure(StubHttpHandler.Configuration);
        return (provider, handler);
    }

    /// <summary>
    /// The context has three sources, one of them with a null AudioSource. The request check
    /// expects that turn to be sent with the source "AssistantSuggestion".
    /// </summary>
    private static readonly QuestionAnalysisRequest Request = new(
        "Okay. And what would you change about that rollout?",
        [
            new ConversationTurn(AudioSource.RemoteAudio, TruthStrength.RemoteContext, "Tell me about a rollout you led."),
            new ConversationTurn(AudioSource.Microphone, TruthStrength.ActualUserSpeech, "I led the billing migration."),
            new ConversationTurn(null, TruthStrength.AssistantSuggestion, "Describe the migration plan.")
        ]);

    [Fact]
    public async Task A_structured_analysis_is_read_and_the_context_is_sent_with_its_sources()
    {
        // normalized_question is padded, and the subtopics contain a blank entry and one with a
        // trailing space. The provider trims them and drops the blank. The snake_case hint
        // "follow_up" maps to FollowUp.
        var (provider, handler) = Create(StubHttpHandler.Envelope(
            """
            {"contains_actionable_question":true,"normalized_question":" What would you change about the billing migration rollout? ",
             "requested_subtopics":["changes"," ","lessons "],"context_hint":"follow_up","confidence":0.82,
             "reason":"Asks for a reflection.","evidence":"what would you change"}
            """));

        var result = await provider.AnalyzeAsync(Request);

        Assert.True(result.IsSuccess);
        Assert.True(result.ContainsActionableQuestion);
        Assert.Equal("What would you change about the billing migration rollout?", result.NormalizedQuestion);
        Assert.Equal(["changes", "lessons"], result.RequestedSubtopics);
        Assert.Equal(QuestionContextHint.FollowUp, result.ContextHint);
        Assert.Equal(0.82, result.Confidence);

        var input = handler.Input;
        Assert.Equal(Request.CurrentTranscript, input.GetProperty("current_transcript").GetString());
        // Each turn is sent with its source and truth strength, so the model can tell the user's
        // own words from remote audio and from suggestions.
        Assert.Equal(
            ["RemoteAudio/RemoteContext", "Microphone/ActualUserSpeech", "AssistantSuggestion/AssistantSuggestion"],
            input.GetProperty("recent_context").EnumerateArray()
                .Select(turn => $"{turn.GetProperty("source").GetString()}/{turn.GetProperty("truth_strength").GetString()}"));
    }

    [Fact]
    public async Task A_reasoning_item_before_the_message_is_skipped()
    {
        var (provider, _) = Create(StubHttpHandler.WithReasoningItem(StubHttpHandler.Envelope(
            """
            {"contains_actionable_question":true,"normalized_question":"Why this role?","requested_subtopics":[],
             "context_hint":"standalone","confidence":0.9,"reason":"A direct question.","evidence":"why"}
            """)));

        var result = await provider.AnalyzeAsync(Request);

        Assert.Equal((true, "Why this role?"), (result.IsSuccess, result.NormalizedQuestion));
    }

    /// <summary>
    /// A 503 reports its numeric status. An empty output array is malformed. Both leave
    /// ContainsActionableQuestion false, and the Reason is matched by prefix so it may carry more
    /// detail.
    /// </summary>
    [Theory]
    [InlineData("{}", HttpStatusCode.ServiceUnavailable, "Question analyzer request failed (503).")]
    [InlineData("""{"output":[]}""", HttpStatusCode.OK, "Malformed structured question analysis")]
    public async Task Failed_or_malformed_replies_become_failures(string body, HttpStatusCode status, string expected)
    {
        var (provider, _) = Create(body, status);

        var result = await provider.AnalyzeAsync(Request);

        Assert.False(result.IsSuccess);
        Assert.False(result.ContainsActionableQuestion);
        Assert.StartsWith(expected, result.Reason);
    }
}
