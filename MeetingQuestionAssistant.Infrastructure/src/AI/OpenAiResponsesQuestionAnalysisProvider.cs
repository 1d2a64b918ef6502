/*
 * Sends a finalized remote transcript and its recent context to the OpenAI Responses API and turns
 * the structured JSON reply into a QuestionAnalysisResult. AnalyzeAsync builds a request whose
 * input is itself a JSON string and asks for output that fits a strict schema. It then unwraps the
 * response envelope with ExtractOutputText and parses the inner text. The configuration is one
 * replaceable field that is read on each call, so Configure affects the next request. A missing
 * key, a non-success status or unreadable output returns a Failure result instead of an analysis.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeetingQuestionAssistant.Infrastructure.AI;

public sealed class OpenAiResponsesQuestionAnalysisProvider : IQuestionAnalysisProvider, IConfigurableQuestionAnalysisProvider
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Not readonly because Configure replaces it as a whole; AnalyzeAsync reads the key, model and
    /// endpoint from it on every call.
    /// </summary>
    private AnswerProviderConfiguration _configuration;

    /// <summary>
    /// Sent unchanged as the instructions field of every request, apart from the per-call input, so
    /// only the input varies between calls.
    /// </summary>
    private const string StableInstructions = """
Identify whether the current finalized REMOTE_AUDIO transcript contains an actionable interview question or request. Do not answer it.
Produce one concise normalized question for a coherent compound prompt and list its requested answer components as subtopics.
Preserve scenario conditions that materially change the ask. Resolve vague references primarily from recent REMOTE_AUDIO.
USER_MICROPHONE is actual user speech and may support follow-up classification.
Never invent facts about the candidate. Use low confidence when evidence is insufficient.
""";

    /// <summary>
    /// The parameterless constructor creates its own HttpClient. The other constructor lets the
    /// caller supply a client, for example one with its own handler or timeout.
    /// </summary>
    public OpenAiResponsesQuestionAnalysisProvider() : this(new HttpClient()) { }

    public OpenAiResponsesQuestionAnalysisProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // An unset OPENAI_API_KEY gives an empty key, which makes AnalyzeAsync return the
        // not-configured failure before any request is sent.
        _configuration = new AnswerProviderConfiguration(
            "OpenAI Responses API",
            Environment.GetEnvironmentVariable("OPENAI_QUESTION_ANALYSIS_MODEL") ?? "gpt-4.1-mini",
            Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? string.Empty,
            "https://api.openai.com/v1/responses");
    }

    public string ProviderName => _configuration.Provider;
    public string ModelName => _configuration.Model;
    public void Configure(AnswerProviderConfiguration configuration) => _configuration = configuration;

    public async Task<QuestionAnalysisResult> AnalyzeAsync(QuestionAnalysisRequest request, CancellationToken cancellationToken = default)
    {
        if (!_configuration.HasApiKey)
        {
            return QuestionAnalysisResult.Failure("Question analyzer is not configured.");
        }

        // The input is serialized to a JSON string inside the outer body, so it is serialized
        // twice. A context turn with a null Source is labeled "AssistantSuggestion". The schema is
        // strict, lists every property as required and forbids extra ones, so every field read
        // after the reply is requested in each answer.
        var body = new
        {
            model = _configuration.Model,
            instructions = StableInstructions,
            input = JsonSerializer.Serialize(new
            {
                current_transcript = request.CurrentTranscript,
                recent_context = request.RecentContext.Select(turn => new
                {
                    source = turn.Source?.ToString() ?? "AssistantSuggestion",
                    truth_strength = turn.TruthStrength.ToString(),
                    text = turn.Text
                })
            }, JsonOptions),
            max_output_tokens = 400,
            text = new
            {
                format = new
                {
                    type = "json_schema",
                    name = "question_analysis",
                    strict = true,
                    schema = new
                    {
                        type = "object",
                        additionalProperties = false,
                        required = new[] { "contains_actionable_question", "normalized_question", "requested_subtopics", "context_hint", "confidence", "reason", "evidence" },
                        properties = new
                        {
                            contains_actionable_question = new { type = "boolean" },
                            normalized_question = new { type = "string" },
                            requested_subtopics = new { type = "array", items = new { type = "string" } },
                            context_hint = new { type = "string", @enum = new[] { "standalone", "follow_up", "unknown" } },
                            confidence = new { type = "number", minimum = 0, maximum = 1 },
                            evidence = new { type = "string" },
                            reason = new { type = "string" }
                        }
                    }
                }
            }
        };

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _configuration.Endpoint);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration.ApiKey);
        httpRequest.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), System.Text.Encoding.UTF8, "application/json");

        // Exceptions from SendAsync, such as network errors, timeouts or cancellation, are not
        // caught here and reach the caller.
        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The status code is put into the message, so a 401 gives the text "request failed
            // (401)".
            return QuestionAnalysisResult.Failure($"Question analyzer request failed ({(int)response.StatusCode}).");
        }

        try
        {
            // The outer envelope is parsed first and the model's JSON text second. An envelope
            // with no output_text yields an empty string, which makes the second Parse throw
            // JsonException, and that ends in the failure result below.
            using var envelope = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            using var document = JsonDocument.Parse(ExtractOutputText(envelope.RootElement));
            var root = document.RootElement;
            // Any value other than the two known labels maps to Unknown, so an unexpected hint
            // does not fail the parse.
            var contextHint = root.GetProperty("context_hint").GetString() switch
            {
                "standalone" => QuestionContextHint.Standalone,
                "follow_up" => QuestionContextHint.FollowUp,
                _ => QuestionContextHint.Unknown
            };

            // Subtopics are trimmed and blanks are dropped, so whitespace-only entries are not
            // kept.
            var subtopics = root.GetProperty("requested_subtopics").EnumerateArray()
                .Select(item => item.GetString()?.Trim() ?? string.Empty)
                .Where(value => value.Length > 0)
                .ToArray();

            // A property of the wrong JSON kind makes GetBoolean, GetString or GetDouble throw
            // InvalidOperationException, which is caught below. Confidence is passed through as
            // read, without clamping to the schema's 0 to 1 range.
            return new QuestionAnalysisResult(
                root.GetProperty("contains_actionable_question").GetBoolean(),
                root.GetProperty("normalized_question").GetString()?.Trim() ?? string.Empty,
                subtopics,
                contextHint,
                root.GetProperty("confidence").GetDouble(),
                root.GetProperty("reason").GetString()?.Trim() ?? "No reason supplied.",
                root.GetProperty("evidence").GetString()?.Trim() ?? string.Empty);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // The exception's message is appended, so the failure text carries the parser's own
            // description of what went wrong.
            return QuestionAnalysisResult.Failure("Malformed structured question analysis (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Walks the output items in order and returns the text of the first output_text content, or an
    /// empty string when there is none.
    /// </summary>
    private static string ExtractOutputText(JsonElement root)
    {
        if (!root.TryGetProperty("output", out var output))
        {
            return string.Empty;
        }

        // If output is not an array, EnumerateArray throws InvalidOperationException, which
        // AnalyzeAsync's handler turns into the malformed-analysis failure.
        foreach (var item in output.EnumerateArray())
        {
            // Items without a content array, such as a reasoning model's reasoning item, hold no
            // text and are skipped.
            if (!item.TryGetProperty("content", out var contents))
            {
                continue;
            }

            foreach (var content in contents.EnumerateArray())
            {
                // Both type and text are tested with TryGetProperty, so a content entry without
                // text is skipped instead of throwing.
                if (content.TryGetProperty("type", out var type) && type.GetString() == "output_text" &&
                    content.TryGetProperty("text", out var text))
                {
                    return text.GetString() ?? string.Empty;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Both serializations in AnalyzeAsync use this. The anonymous members are already snake_case,
    /// so the Web defaults' camelCase policy leaves their names as written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
