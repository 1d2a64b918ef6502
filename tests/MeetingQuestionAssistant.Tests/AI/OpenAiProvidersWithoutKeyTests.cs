using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Infrastructure.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.AI;

public sealed class OpenAiProvidersWithoutKeyTests
{
    [Fact]
    public async Task Without_a_key_no_request_is_sent_and_each_provider_says_so()
    {
        var handler = new StubHttpHandler("{}");
        var http = new HttpClient(handler);
        // A key of only spaces counts as no key. All four providers share one HttpClient, so a
        // single handler records a request from any of them.
        var blankKey = StubHttpHandler.Configuration with { ApiKey = "  " };
        var answers = new OpenAiResponsesAnswerProvider(http);
        var analysis = new OpenAiResponsesQuestionAnalysisProvider(http);
        var extraction = new OpenAiResponsesContextExtractionProvider(http);
        var matcher = new OpenAiResponsesPreparedAnswerSemanticMatcher(http);
        answers.Configure(blankKey);
        analysis.Configure(blankKey);
        extraction.Configure(blankKey);
        matcher.Configure(blankKey);

        var request = new AnswerGenerationRequest("Why?", null, [], QuestionKind.Standalone, null, "Profile", null, null, null, [], [], [], []);
        // The answer provider signals a missing key by throwing from the stream, while the other
        // three return a failed result.
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            await foreach (var _ in answers.StreamAnswerAsync(request, CancellationToken.None)) { }
        });
        Assert.False((await analysis.AnalyzeAsync(new QuestionAnalysisRequest("Why?", []))).IsSuccess);
        Assert.False((await extraction.ExtractAsync(new ContextImportRequest(
            ContextImportSourceKind.ResumeText, "text", "Pasted", null, PersonalContextScope.Reusable))).IsSuccess);
        Assert.Equal("not-configured", (await matcher.MatchAsync(new PreparedAnswerSemanticRequest(
            "Why?", "", [], QuestionContextHint.Unknown, [], []))).ReasonCode);
        // Checked last so that every call above has run; an empty log means none of them reached
        // the network.
        Assert.Empty(handler.Requests);
    }
}
