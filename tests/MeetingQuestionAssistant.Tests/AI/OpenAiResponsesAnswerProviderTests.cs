using System.Net;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Infrastructure.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.AI;

public sealed class OpenAiResponsesAnswerProviderTests
{
    /// <summary>
    /// The remote turns include one equal to OriginalInterviewerText, which the prompt check at the
    /// end of the first test expects to be dropped. The "Detailed" preference is what yields the
    /// "130-190 words" line.
    /// </summary>
    private static AnswerGenerationRequest Request(string? lengthPreference = "Detailed") => new(
        QuestionText: "What would you do differently next time?",
        OriginalInterviewerText: "So what would you do differently?",
        RequestedSubtopics: ["lessons"],
        QuestionKind: QuestionKind.CandidateFollowUp,
        LinkedQuestionText: "Tell me about a production issue.",
        MeetingProfileName: "Acme - Support Engineer",
        MeetingProfileDescription: null,
        AnswerLengthPreference: lengthPreference,
        AnswerStylePreferences: null,
        PersonalContext: [],
        ActualUserSpeech: [new ConversationTurn(AudioSource.Microphone, TruthStrength.ActualUserSpeech, "We restarted the queue.")],
        RemoteAudioContext:
        [
            new ConversationTurn(AudioSource.RemoteAudio, TruthStrength.RemoteContext, "Tell me about a production issue."),
            new ConversationTurn(AudioSource.RemoteAudio, TruthStrength.RemoteContext, "So what would you do differently?")
        ],
        AssistantSuggestions: []);

    private static (OpenAiResponsesAnswerProvider Provider, StubHttpHandler Handler) Create(string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = new StubHttpHandler(body, status);
        var provider = new OpenAiResponsesAnswerProvider(new HttpClient(handler));
        provider.Configure(StubHttpHandler.Configuration);
        return (provider, handler);
    }

    /// <summary>
    /// Passing in a list lets a caller inspect the chunks received before an exception ends the
    /// stream.
    /// </summary>
    private static async Task<List<string>> CollectAsync(OpenAiResponsesAnswerProvider provider, List<string>? into = null)
    {
        into ??= [];
        await foreach (var chunk in provider.StreamAnswerAsync(Request(), CancellationToken.None))
        {
            into.Add(chunk.Text);
        }

        return into;
    }

    [Fact]
    public async Task Streams_only_non_empty_text_deltas_until_done()
    {
        // The stream mixes an event line, a blank line, an empty delta, a "data:" line without a
        // space, a completed event, [DONE], and a delta after [DONE]. Only the two non-empty
        // deltas before [DONE] come out.
        var (provider, handler) = Create(
            """
            event: response.created
            data: {"type":"response.created","sequence_number":0}

            data: {"type":"response.output_text.delta","delta":"I would add"}
            data: {"type":"response.output_text.delta","delta":""}
            data:{"type":"response.output_text.delta","delta":" an alert."}
            data: {"type":"response.completed","sequence_number":4}
            data: [DONE]
            data: {"type":"response.output_text.delta","delta":"after done"}
            """);

        Assert.Equal(["I would add", " an alert."], await CollectAsync(provider));

        var (uri, authorization, _) = handler.Requests.Single();
        Assert.Equal(StubHttpHandler.Configuration.Endpoint, uri!.ToString());
        Assert.Equal("Bearer sk-test", authorization);
        Assert.True(handler.Payload.GetProperty("stream").GetBoolean());
        var input = handler.Payload.GetProperty("input").GetString()!;
        // The prompt is sent as a single string in "input", so these checks are plain substring
        // tests.
        Assert.Contains("130-190 words", input);
        Assert.Contains("Question classification: follow-up", input);
        Assert.Contains("Linked previous question: Tell me about a production issue.", input);
        // The empty lists in the request are written as a placeholder line rather than left out.
        Assert.Contains("- None supplied.", input);
        // The remote turn that repeats the interviewer's wording is not sent twice.
        Assert.DoesNotContain("- So what would you do differently?", input);
    }

    [Fact]
    public async Task An_error_event_ends_the_stream_with_an_exception_after_earlier_deltas()
    {
        // The delta after the error event must never be read, so the stream stops at the error.
        var (provider, _) = Create(
            """
            data: {"type":"response.output_text.delta","delta":"I would"}
            data: {"type":"error","code":"server_error","message":"The server had an error.","param":null,"sequence_number":2}
            data: {"type":"response.output_text.delta","delta":" never arrive"}
            """);
        var received = new List<string>();

        // The list is passed in so that the delta yielded before the throw is still visible.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CollectAsync(provider, received));
        Assert.Equal(["I would"], received);
    }

    /// <summary>
    /// A 401 puts the response body in the message. A 500 with a blank body falls back to the
    /// numeric status and its reason phrase.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "bad key", "OpenAI authentication failed: bad key")]
    [InlineData(HttpStatusCode.InternalServerError, " ", "OpenAI request failed (500 Internal Server Error)")]
    public async Task A_failed_status_throws_a_readable_message(HttpStatusCode status, string body, string expected)
    {
        var (provider, _) = Create(body, status);

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => CollectAsync(provider));
        Assert.Equal(expected, exception.Message);
    }
}
