using System.Net;
using System.Text;
using System.Text.Json;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Tests.AI;

/// <summary>Answers every request with one canned response and keeps what was sent.</summary>
internal sealed class StubHttpHandler(string responseBody, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
{
    public static readonly AnswerProviderConfiguration Configuration =
        new("OpenAI Responses API", "test-model", "sk-test", "https://example.test/v1/responses");

    public List<(Uri? Uri, string? Authorization, string Body)> Requests { get; } = [];

    /// <summary>The JSON payload of the single request sent.</summary>
    public JsonElement Payload => JsonDocument.Parse(Requests.Single().Body).RootElement;

    /// <summary>The payload's "input", which the structured providers send as a JSON string.</summary>
    public JsonElement Input => JsonDocument.Parse(Payload.GetProperty("input").GetString()!).RootElement;

    /// <summary>A Responses API envelope whose first output_text part is the given text.</summary>
    public static string Envelope(string outputText) => JsonSerializer.Serialize(new
    {
        output = new[] { new { type = "message", content = new[] { new { type = "output_text", text = outputText } } } }
    });

    /// <summary>An envelope as a reasoning model sends it: a reasoning item, with no content, before the message.</summary>
    public static string WithReasoningItem(string envelope) =>
        envelope.Replace("""{"output":[""", """{"output":[{"type":"reasoning","summary":[]},""");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add((request.RequestUri, request.Headers.Authorization?.ToString(),
            request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken)));
        return new HttpResponseMessage(status) { Content = new StringContent(responseBody, Encoding.UTF8) };
    }
}
