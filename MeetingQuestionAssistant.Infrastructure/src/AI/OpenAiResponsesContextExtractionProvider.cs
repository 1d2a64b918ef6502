/*
 * Sends either imported source text (a resume or a job description) or guided onboarding answers
 * to an OpenAI Responses endpoint, and turns the reply into extracted context candidates. Both
 * public extract methods build an anonymous payload that asks for a strict JSON schema, then go
 * through SendExtractionAsync. That method posts the payload, finds the output text inside the
 * response envelope, parses that text as JSON a second time and validates each candidate. The
 * endpoint, model and key come from a configuration field that the constructor fills from
 * environment variables and that Configure replaces; every send reads the field's current value.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Infrastructure.AI;

/// <summary>
/// Implements three provider interfaces over one shared send-and-parse path, so resume,
/// job-description and onboarding extraction all fail or succeed in the same way.
/// </summary>
public sealed class OpenAiResponsesContextExtractionProvider : IContextCandidateExtractionProvider, IGuidedOnboardingCandidateExtractionProvider, IConfigurableContextCandidateExtractionProvider
{
    /// <summary>
    /// Used for every request; the parameterless constructor creates its own client, while the
    /// other constructor uses whatever client the caller passes in.
    /// </summary>
    private readonly HttpClient _httpClient;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Not readonly, so Configure can swap it after construction; each request reads endpoint,
    /// model and key from it at send time.
    /// </summary>
    private AnswerProviderConfiguration _configuration;

    public OpenAiResponsesContextExtractionProvider() : this(new HttpClient())
    {
    }

    public OpenAiResponsesContextExtractionProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // When OPENAI_API_KEY is unset, the key is an empty string, so SendExtractionAsync returns
        // its missing-key failure instead of calling the endpoint.
        _configuration = new AnswerProviderConfiguration(
            "OpenAI Responses API",
            Environment.GetEnvironmentVariable("OPENAI_MODEL") ?? "gpt-4.1-mini",
            Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? string.Empty,
            "https://api.openai.com/v1/responses");
    }

    public string ProviderName => _configuration.Provider;
    /// <summary>
    /// Shows the endpoint only when a key is present; otherwise it points the user to the two
    /// places a key can come from.
    /// </summary>
    public string ConfigurationStatus => _configuration.HasApiKey
        ? $"Configured for structured extraction at {_configuration.Endpoint}."
        : "Missing OPENAI_API_KEY or WPF OpenAI key.";
    public AnswerProviderConfiguration CurrentConfiguration => _configuration;

    /// <summary>
    /// Replaces the whole configuration object, so a later request uses the new model, key and
    /// endpoint together.
    /// </summary>
    public void Configure(AnswerProviderConfiguration configuration) => _configuration = configuration;

    public async Task<ContextExtractionProviderResult> ExtractAsync(ContextImportRequest request, CancellationToken cancellationToken = default)
        => await SendExtractionAsync(CreatePayload(request), cancellationToken);

    public async Task<ContextExtractionProviderResult> ExtractGuidedOnboardingAsync(GuidedOnboardingExtractionRequest request, CancellationToken cancellationToken = default)
        => await SendExtractionAsync(CreateGuidedOnboardingPayload(request), cancellationToken);

    /// <summary>
    /// Shared by both extract methods. A missing key, a non-success status, an empty output, a
    /// refusal or malformed JSON each come back as a Failure result; exceptions from SendAsync
    /// itself, including cancellation, are not caught here.
    /// </summary>
    private async Task<ContextExtractionProviderResult> SendExtractionAsync(object payload, CancellationToken cancellationToken)
    {
        // Checked before any request is built, so no network call is made without a key.
        if (!_configuration.HasApiKey)
        {
            return ContextExtractionProviderResult.Failure("OpenAI API key is not configured. Set OPENAI_API_KEY or enter a key in the WPF OpenAI panel.");
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _configuration.Endpoint);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration.ApiKey);
        // Serialized with web defaults; the payload's property names already start lowercase, so
        // they go out as written, and the @enum members are sent as "enum".
        httpRequest.Content = new StringContent(
            JsonSerializer.Serialize(payload, JsonOptions),
            Encoding.UTF8,
            "application/json");

        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return ContextExtractionProviderResult.Failure(await FormatProviderFailureAsync(response, cancellationToken));
        }

        // The body is an envelope: the schema-shaped JSON sits as a string inside it and is parsed
        // a second time below. A JsonException from either parse, or the one ExtractOutputText
        // throws on a refusal, lands in the catch block.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            using var document = JsonDocument.Parse(responseText);
            var outputText = ExtractOutputText(document.RootElement);
            if (string.IsNullOrWhiteSpace(outputText))
            {
                return ContextExtractionProviderResult.Failure("OpenAI returned no structured extraction output. No candidates were created.");
            }

            // This is the model's text, which the strict schema shapes into an object with a
            // candidates array.
            using var structuredDocument = JsonDocument.Parse(outputText);
            return ParseStructuredCandidates(structuredDocument.RootElement);
        }
        catch (JsonException exception)
        {
            return ContextExtractionProviderResult.Failure($"OpenAI returned malformed structured extraction output ({exception.Message}). No candidates were created.");
        }
    }

    private object CreateGuidedOnboardingPayload(GuidedOnboardingExtractionRequest request)
    {
        // Covers both personal and target-role categories because onboarding answers can describe
        // either, yet the schema below still pins every candidate to personal_fact.
        var categories = new[] { "TargetRole", "CareerGoal", "WorkExperience", "Story", "Project", "Education", "Skill", "AnswerStylePreference" };
        // Each answer is sent with its question's topic and prompt, serialized into one JSON array
        // string used as the model input; the instructions tell the model not to treat question
        // wording as a fact.
        var answers = request.Answers.Select(answer => new { topic = answer.Question.Topic, question = answer.Question.Prompt, answer = answer.Answer });

        return new
        {
            model = _configuration.Model,
            instructions = string.Join(Environment.NewLine, new[]
            {
                "Extract review candidates from a guided voice-onboarding interview.",
                "Use only facts, stories, skills, goals, and answer-style preferences explicitly supported by the user's answers.",
                "Never treat the onboarding question wording as a fact about the user.",
                "Do not add plausible details, inferred achievements, metrics, tools, employers, dates, or preferences.",
                "When support is ambiguous, omit the candidate rather than guessing.",
                "Use personal_fact context_kind for every candidate."
            }),
            input = JsonSerializer.Serialize(answers, JsonOptions),
            max_output_tokens = 1800,
            text = new
            {
                format = new
                {
                    type = "json_schema",
                    name = "guided_onboarding_context_candidates",
                    strict = true,
                    schema = CreateCandidateSchema(categories, "personal_fact")
                }
            }
        };
    }

    private object CreatePayload(ContextImportRequest request)
    {
        // Any source kind other than ResumeText is treated as a job description: role categories and
        // role_context.
        var resumeMode = request.SourceKind == ContextImportSourceKind.ResumeText;
        // For example, a ResumeText import allows only WorkExperience, Education, Project and
        // Skill with personal_fact, while any other kind allows TargetRole, TargetCompany and
        // RoleRequirement with role_context.
        var categories = resumeMode
            ? new[] { "WorkExperience", "Education", "Project", "Skill" }
            : new[] { "TargetRole", "TargetCompany", "RoleRequirement" };
        var contextKind = resumeMode ? "personal_fact" : "role_context";

        return new
        {
            model = _configuration.Model,
            instructions = BuildInstructions(request.SourceKind),
            input = request.SourceText,
            max_output_tokens = 1800,
            text = new
            {
                format = new
                {
                    type = "json_schema",
                    name = "personal_context_candidates",
                    strict = true,
                    schema = CreateCandidateSchema(categories, contextKind)
                }
            }
        };
    }

    /// <summary>
    /// The context_kind enum holds a single value, so under strict mode the model can emit only the
    /// kind chosen by the caller; ParseStructuredCandidates still re-checks kind and confidence
    /// after parsing.
    /// </summary>
    private static object CreateCandidateSchema(IReadOnlyList<string> categories, string contextKind) => new
    {
        type = "object",
        additionalProperties = false,
        required = new[] { "candidates" },
        properties = new
        {
            candidates = new
            {
                type = "array",
                items = new
                {
                    type = "object",
                    additionalProperties = false,
                    required = new[] { "category", "title", "content", "tags", "context_kind", "confidence" },
                    properties = new
                    {
                        category = new { type = "string", @enum = categories },
                        title = new { type = "string", minLength = 1 },
                        content = new { type = "string", minLength = 1 },
                        tags = new { type = "array", items = new { type = "string" } },
                        context_kind = new { type = "string", @enum = new[] { contextKind } },
                        confidence = new { type = "number", minimum = 0, maximum = 1 }
                    }
                }
            }
        }
    };

    /// <summary>
    /// The job-description text forbids first-person claims so that role requirements are not
    /// stored as facts about the user.
    /// </summary>
    private static string BuildInstructions(ContextImportSourceKind sourceKind)
    {
        if (sourceKind == ContextImportSourceKind.ResumeText)
        {
            return string.Join(Environment.NewLine, new[]
            {
                "Extract review candidates from the supplied resume text only.",
                "Use only WorkExperience, Education, Project, or Skill categories and personal_fact context_kind.",
                "Keep each candidate concise and independently useful for interview answer retrieval.",
                "Do not infer employers, dates, achievements, metrics, skills, or experience not explicitly supported by the text.",
                "When support is ambiguous, omit the candidate rather than guessing."
            });
        }

        return string.Join(Environment.NewLine, new[]
        {
            "Extract target-role, target-company, and role-requirement review candidates from the supplied job description only.",
            "Use only TargetRole, TargetCompany, or RoleRequirement categories and role_context context_kind.",
            "Describe requirements as requirements of the role, never as skills, experience, achievements, or facts about the user.",
            "Do not write first-person claims and do not infer that the user meets any requirement.",
            "Use only information supported by the supplied text."
        });
    }

    /// <summary>
    /// Walks output items in order and returns the text of the first output_text content part.
    /// Items without a content array are skipped, and null is returned when nothing matches, which
    /// the caller reports as no structured output.
    /// </summary>
    private static string? ExtractOutputText(JsonElement root)
    {
        if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var item in output.EnumerateArray())
        {
            if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var part in content.EnumerateArray())
            {
                // A refusal is raised as a JsonException so that it reaches the same catch in
                // SendExtractionAsync and becomes a Failure carrying the refusal text; this
                // happens only if the refusal comes before any output_text part.
                if (part.TryGetProperty("type", out var type) && type.GetString() == "refusal")
                {
                    // Uses the generic message when the refusal property is missing, null or
                    // blank.
                    throw new JsonException(part.TryGetProperty("refusal", out var refusal)
                        ? refusal.GetString().DefaultIfEmpty("The extraction request was refused.")!
                        : "The extraction request was refused.");
                }

                // Reuses the type variable from the refusal check; the part also needs a text
                // property before it is taken as output.
                if (part.TryGetProperty("type", out type) && type.GetString() == "output_text" && part.TryGetProperty("text", out var text))
                {
                    return text.GetString();
                }
            }
        }

        return null;
    }

    private static ContextExtractionProviderResult ParseStructuredCandidates(JsonElement root)
    {
        // The root must be an object with a candidates array; anything else fails the whole
        // extraction.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("candidates", out var candidateArray) || candidateArray.ValueKind != JsonValueKind.Array)
        {
            return ContextExtractionProviderResult.Failure("Structured extraction output is missing the candidates array. No candidates were created.");
        }

        var parsedCandidates = new List<ExtractedContextCandidate>();
        // All-or-nothing: the first bad candidate returns a Failure, and the candidates parsed
        // before it are dropped.
        foreach (var element in candidateArray.EnumerateArray())
        {
            // Category, title, content and context_kind must be non-blank strings. Tags must be an
            // array, and confidence must be a JSON number that reads as a double.
            if (!TryRequiredString(element, "category", out var category)
                || !TryRequiredString(element, "title", out var title)
                || !TryRequiredString(element, "content", out var content)
                || !TryRequiredString(element, "context_kind", out var contextKind)
                || !element.TryGetProperty("tags", out var tagsElement)
                || tagsElement.ValueKind != JsonValueKind.Array
                || !element.TryGetProperty("confidence", out var confidenceElement)
                || !confidenceElement.TryGetDouble(out var confidence))
            {
                return ContextExtractionProviderResult.Failure("Structured extraction output contains an incomplete candidate. No candidates were created.");
            }

            var tags = new List<string>();
            foreach (var tagElement in tagsElement.EnumerateArray())
            {
                // A non-string tag, such as a number or null, fails the whole batch rather than
                // being skipped.
                if (tagElement.ValueKind != JsonValueKind.String)
                {
                    return ContextExtractionProviderResult.Failure("Structured extraction output contains an invalid tag. No candidates were created.");
                }

                tags.Add(tagElement.GetString() ?? string.Empty);
            }

            // Only the two snake_case values map to enum members; any other string becomes null
            // and is rejected just below.
            CandidateContextKind? parsedContextKind = contextKind switch
            {
                "personal_fact" => CandidateContextKind.PersonalFact,
                "role_context" => CandidateContextKind.RoleContext,
                _ => null
            };

            // The range is checked again here regardless of the schema; for example, a confidence
            // of 1.2 or -0.1 rejects the whole batch, while 0 and 1 pass.
            if (parsedContextKind is null || confidence is < 0 or > 1)
            {
                return ContextExtractionProviderResult.Failure("Structured extraction output contains an invalid context kind or confidence. No candidates were created.");
            }

            parsedCandidates.Add(new ExtractedContextCandidate(category, title, content, tags, parsedContextKind.Value, confidence));
        }

        // Succeeds even when the candidates array is empty, so a successful result can carry zero
        // candidates.
        return new ContextExtractionProviderResult(true, parsedCandidates);
    }

    /// <summary>
    /// The value is assigned inside the condition, so it ends up holding the string even when that
    /// string is whitespace and the method returns false; callers use it only when the result is
    /// true.
    /// </summary>
    private static bool TryRequiredString(JsonElement element, string propertyName, out string value)
    {
        value = string.Empty;
        return element.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value = property.GetString() ?? string.Empty);
    }

    private static async Task<string> FormatProviderFailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Unauthorized, rate-limit and payment statuses get fixed wording; any other status shows
        // its numeric code and reason phrase, for example "(500 Internal Server Error)".
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "OpenAI authentication failed",
            HttpStatusCode.TooManyRequests => "OpenAI rate limit was reached",
            HttpStatusCode.PaymentRequired => "OpenAI billing or quota is unavailable",
            _ => $"OpenAI extraction request failed ({(int)response.StatusCode} {response.ReasonPhrase})"
        };

        // Caps the echoed body at 500 characters, so an 800-character error body contributes only
        // its first 500; a blank body leaves just the status message.
        if (body.Length > 500) body = body[..500];
        return string.IsNullOrWhiteSpace(body) ? message : $"{message}: {body}";
    }
}

internal static class OpenAiExtractionStringExtensions
{
    /// <summary>
    /// Whitespace-only strings count as empty here too, so a refusal of "   " is replaced with the
    /// fallback.
    /// </summary>
    public static string? DefaultIfEmpty(this string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
