/*
 * Asks the OpenAI Responses API whether an interviewer's question has the same intent as one
 * candidate in a shortlist of prepared answers, and turns the reply into a
 * PreparedAnswerSemanticDecision. MatchAsync builds a request that carries the question, its
 * context, the candidates and a strict JSON schema for the reply. It posts the request with the
 * current configuration's key and endpoint, takes the first output_text, and checks every ID it
 * names against the shortlist. The failures it anticipates (no key, network error, non-success
 * status, malformed or unknown-ID output) each become a NoMatch decision with its own reason code,
 * while the caller's cancellation still propagates.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeetingQuestionAssistant.Infrastructure.AI;

public sealed class OpenAiResponsesPreparedAnswerSemanticMatcher : IPreparedAnswerSemanticMatcher, IConfigurablePreparedAnswerSemanticMatcher, IPreparedAnswerSemanticMatcherDiagnostics
{
    /// <summary>
    /// Held for the object's lifetime and used for every MatchAsync call; the parameterless
    /// constructor supplies its own instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Replaced as a whole by Configure, and MatchAsync reads it when it runs, so a new
    /// configuration applies from the next call.
    /// </summary>
    private AnswerProviderConfiguration _configuration;

    private const string LegacyInstructions = "Evaluate the actionable interviewer question against every supplied candidate before deciding. Choose exactly one matchedPreparedAnswerId only when the complete intent is Equivalent; otherwise return null. IDs are stable identifiers paired with their canonical question and variations—never use order, local ranking, or category to choose. Preserve company versus role, customer versus coworker, weakness versus failure, leadership versus teamwork, salary versus availability, and generic follow-up distinctions. For compound questions require every major requested subtopic. Never answer the question or invent an ID. Keep safeReason concise.";

    /// <summary>
    /// Sent as the instructions field of every request; the four outcome labels it defines are the
    /// same strings the schema's intent_equivalence enum allows, which are later parsed into
    /// PreparedAnswerIntentEquivalence.
    /// </summary>
    private const string Instructions = """
Evaluate the actionable interviewer question against every supplied candidate before deciding. Choose exactly one matchedPreparedAnswerId only when the complete intent is Equivalent; otherwise return null. IDs are stable identifiers paired with their canonical question and variations—never use order, local ranking, or category to choose. Preserve company versus role, customer versus coworker, weakness versus failure, leadership versus teamwork, salary versus availability, and generic follow-up distinctions. For compound questions require every major requested subtopic. Never answer the question or invent an ID. Keep safeReason concise.

Evaluate the actionable interviewer question against every supplied candidate before deciding. Match the expected answer intent, not literal wording. Allow different grammatical perspectives, voice, and surface form when the interviewer is still asking for the same answer. Recognize common interview paraphrases, including "calming down a frustrated client" as equivalent to handling a difficult customer and "what makes this organization an appealing place to work" as equivalent to why the candidate wants to work for the company.

Choose exactly one matched_prepared_answer_id only when the complete intent is Equivalent; otherwise return null. Equivalent means the candidate would reasonably give the same prepared answer without changing its subject, target, requested example, or evaluative focus. CloselyRelatedButDifferent means the topics overlap but the expected answer would materially differ. Ambiguous means available evidence does not safely select one complete intent. NotRelated means there is no meaningful intent match.

IDs are stable identifiers paired with their canonical question and variations; never use order, local ranking, or category to choose. Distinguish closely related interview intents: why this company is not why this role; customer conflict is not coworker conflict; failure is not challenge; weakness is not an improvement area. Also preserve leadership versus teamwork, salary versus availability, and generic follow-up distinctions. For compound questions require every major requested subtopic. Never answer the question or invent an ID. Keep safe_reason concise and use key_intent_terms plus missing_or_conflicting_intent_terms to explain the structured decision.
""";

    /// <summary>
    /// Uses a default HttpClient, whose built-in timeout surfaces as a TaskCanceledException that
    /// MatchAsync reports as http-failure.
    /// </summary>
    public OpenAiResponsesPreparedAnswerSemanticMatcher() : this(new HttpClient())
    {
    }

    public OpenAiResponsesPreparedAnswerSemanticMatcher(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // Model and key are read from environment variables once, at construction; the model falls
        // back to a fixed name, the key to an empty string, and the endpoint stays fixed until
        // Configure replaces the whole configuration.
        _configuration = new AnswerProviderConfiguration(
            "OpenAI Responses API",
            Environment.GetEnvironmentVariable("OPENAI_PREPARED_ANSWER_MODEL") ?? "gpt-4.1-mini",
            Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? "",
            "https://api.openai.com/v1/responses");
    }

    public void Configure(AnswerProviderConfiguration configuration) => _configuration = configuration;
    public string ModelName => _configuration.Model;

    public async Task<PreparedAnswerSemanticDecision> MatchAsync(
        PreparedAnswerSemanticRequest request,
        CancellationToken cancellationToken = default)
    {
        // Returns before any network traffic, so an unconfigured matcher costs nothing and still
        // yields a well-formed decision.
        if (!_configuration.HasApiKey)
        {
            return PreparedAnswerSemanticDecision.NoMatch(
                "not-configured",
                "Meaning-based matching is not configured.");
        }

        // Kept so the IDs the model returns can be checked against exactly what was offered.
        var ids = request.Shortlist.Select(x => x.PreparedAnswerId).ToArray();

        // The request nests the candidate data as a single JSON string in input, caps the reply
        // with max_output_tokens, and demands strict json_schema output in which every property is
        // required and none may be added; a reply cut off by the token cap would no longer parse
        // and ends as malformed-output.
        var body = new
        {
            model = _configuration.Model,
            instructions = Instructions,
            input = JsonSerializer.Serialize(new
            {
                actionable_question = request.ActionableQuestion,
                original_question = request.OriginalQuestion,
                detected_subtopics = request.DetectedSubtopics,
                context_hint = request.ContextHint.ToString(),
                shortlist = request.Shortlist.Select(x => new
                {
                    prepared_answer_id = x.PreparedAnswerId,
                    canonical_question = x.CanonicalQuestion,
                    variations = x.Variations,
                    scope = x.Scope
                }),
                recent_remote_context = request.RecentRemoteContext.Select(x => x.Text)
            }, JsonOptions),
            max_output_tokens = 350,
            text = new
            {
                format = new
                {
                    type = "json_schema",
                    name = "prepared_answer_intent_match",
                    strict = true,
                    schema = new
                    {
                        type = "object",
                        additionalProperties = false,
                        required = new[]
                        {
                            "is_match", "matched_prepared_answer_id", "confidence", "intent_equivalence",
                            "matched_canonical_question", "matched_variation", "runner_up_prepared_answer_id",
                            "runner_up_confidence", "reason_code", "safe_reason", "key_intent_terms",
                            "missing_or_conflicting_intent_terms"
                        },
                        properties = new
                        {
                            is_match = new { type = "boolean" },
                            matched_prepared_answer_id = new { type = new[] { "string", "null" } },
                            confidence = new { type = "number", minimum = 0, maximum = 1 },
                            intent_equivalence = new { type = "string", @enum = new[]
                            {
                                "Equivalent", "CloselyRelatedButDifferent", "Ambiguous", "NotRelated"
                            }},
                            matched_canonical_question = new { type = "string" },
                            matched_variation = new { type = "string" },
                            runner_up_prepared_answer_id = new { type = new[] { "string", "null" } },
                            runner_up_confidence = new { type = "number", minimum = 0, maximum = 1 },
                            reason_code = new { type = "string" },
                            safe_reason = new { type = "string" },
                            key_intent_terms = new { type = "array", items = new { type = "string" } },
                            missing_or_conflicting_intent_terms = new { type = "array", items = new { type = "string" } }
                        }
                    }
                }
            }
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, _configuration.Endpoint);
        // The key is sent as a bearer token on this one message, not on the shared HttpClient, so
        // a Configure between calls never leaks the old key.
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration.ApiKey);
        message.Content = new StringContent(
            JsonSerializer.Serialize(body, JsonOptions),
            System.Text.Encoding.UTF8,
            "application/json");
        // Declared outside the try so the response can be used and disposed after the exception
        // filter has run.
        HttpResponseMessage sent;
        try
        {
            sent = await _httpClient.SendAsync(message, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A network failure or the client's own timeout is a failed request too; the caller's
            // cancellation still propagates.
            return PreparedAnswerSemanticDecision.NoMatch(
                "http-failure",
                "Meaning-based matching was unavailable.");
        }

        // Takes ownership of the response so it is disposed on every return path below.
        using var response = sent;
        if (!response.IsSuccessStatusCode)
        {
            return PreparedAnswerSemanticDecision.NoMatch(
                "http-failure",
                "Meaning-based matching was unavailable.");
        }

        try
        {
            // The outer document is the Responses API envelope; the decision itself is a JSON text
            // inside it.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // When no output_text exists, ExtractOutputText returns an empty string, and parsing
            // that throws JsonException, which ends in malformed-output.
            using var parsed = JsonDocument.Parse(ExtractOutputText(doc.RootElement));
            var root = parsed.RootElement;

            var matched = NullableString(root, "matched_prepared_answer_id");
            var runner = NullableString(root, "runner_up_prepared_answer_id");
            // IDs must match a shortlisted one exactly under ordinal comparison, so a returned
            // PA-1 is rejected when the shortlist holds pa-1.
            if (matched is not null && !ids.Contains(matched, StringComparer.Ordinal))
                return PreparedAnswerSemanticDecision.NoMatch("invalid-id", "The semantic result was invalid.");
            if (runner is not null && !ids.Contains(runner, StringComparer.Ordinal))
                return PreparedAnswerSemanticDecision.NoMatch("invalid-runner-up-id", "The semantic result was invalid.");
            // Type mismatches throw InvalidOperationException (for example a string where
            // confidence is expected), and an intent_equivalence outside the enum's names makes
            // Enum.Parse throw ArgumentException; both reach the catch below.
            return new PreparedAnswerSemanticDecision(
                root.GetProperty("is_match").GetBoolean(),
                matched,
                root.GetProperty("confidence").GetDouble(),
                Enum.Parse<PreparedAnswerIntentEquivalence>(root.GetProperty("intent_equivalence").GetString()!),
                root.GetProperty("matched_canonical_question").GetString() ?? "",
                root.GetProperty("matched_variation").GetString() ?? "",
                runner,
                root.GetProperty("runner_up_confidence").GetDouble(),
                root.GetProperty("reason_code").GetString() ?? "",
                root.GetProperty("safe_reason").GetString() ?? "",
                Strings(root, "key_intent_terms"),
                Strings(root, "missing_or_conflicting_intent_terms"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            // ArgumentNullException from a null intent_equivalence is an ArgumentException, so it
            // lands here too.
            return PreparedAnswerSemanticDecision.NoMatch(
                "malformed-output",
                "Meaning-based matching returned an invalid result.");
        }
    }

    /// <summary>
    /// Drops null and empty entries, so ["salary", "", null] becomes ["salary"]; a non-string
    /// element throws InvalidOperationException.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement root, string name)
        => root.GetProperty(name).EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();

    private static string? NullableString(JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        // A JSON null gives null, and a missing property makes GetProperty throw
        // KeyNotFoundException, which the caller turns into the malformed-output result.
        return value.ValueKind == JsonValueKind.Null ? null : value.GetString();
    }

    /// <summary>
    /// Walks the output items in order and returns the text of the first content entry typed
    /// output_text; any later text entries are ignored.
    /// </summary>
    private static string ExtractOutputText(JsonElement root)
    {
        if (!root.TryGetProperty("output", out var output))
        {
            return "";
        }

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
                if (content.TryGetProperty("type", out var type) &&
                    type.GetString() == "output_text")
                {
                    // A content entry typed output_text but lacking text throws
                    // KeyNotFoundException, which MatchAsync treats as malformed output.
                    return content.GetProperty("text").GetString() ?? "";
                }
            }
        }

        return "";
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
