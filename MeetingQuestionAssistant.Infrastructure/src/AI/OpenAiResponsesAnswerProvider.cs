/*
 * Sends an answer-generation request as a streaming HTTP POST to a configured Responses-style
 * endpoint and yields the generated text piece by piece as it arrives. Every request carries a
 * fixed instruction block. It also carries an input text built from the question, the meeting
 * profile, retrieved personal context and three groups of recent conversation turns. The
 * configuration starts from environment variables, and Configure can replace it at any time.
 * Server-sent event lines are read one by one and text deltas are forwarded. Error events and
 * non-success status codes surface as InvalidOperationException with a short diagnostic message.
 */
using System.Net;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace MeetingQuestionAssistant.Infrastructure.AI;

/// <summary>
/// Streams answer scripts from OpenAI using the official Responses API.
/// </summary>
public sealed class OpenAiResponsesAnswerProvider :
    IAnswerGenerationProvider,
    IConfigurableAnswerGenerationProvider
{
    /// <summary>
    /// Sent unchanged as the instructions field of every request. It refers to the USER_MICROPHONE
    /// and assistant-suggestion sections that BuildInput writes, so those section labels and this
    /// text need to stay in step.
    /// </summary>
    private const string StableInstructions =
        """
        You generate live interview answer suggestions for the person using this app.
        Write a natural first-person script the user can say aloud, using simple everyday English.
        Use short and medium-length sentences, natural contractions where they fit, and a direct opening followed by a brief explanation or example, outcome or lesson, and natural close.
        Keep it conversational, confident, clear, and easy to remember; do not write an essay, resume, cover letter, corporate announcement, or formal STAR headings.
        Before answering, imagine the user saying it aloud in a live interview. Every sentence should sound like something a normal person would say in conversation; simplify it if it does not.
        Avoid resume language, LinkedIn language, motivational phrases, generic candidate statements, corporate jargon, and polished AI phrasing. Prefer common words such as "helped", "used", "worked with", and "fixed the issue" over formal alternatives.
        Use a straightforward, conversational style with humble confidence. Be technical when the question needs it, but explain it as if talking to another person. Avoid exaggeration.
        Prioritize the user's actual background, then natural speech, clear storytelling, and simple words. Do not optimize for sounding impressive; optimize for sounding believable.
        Make the answer sound like the candidate, not an ideal applicant. Match the candidate's actual seniority; never upgrade experience or assume technology experience from the job description.
        For "Tell me about yourself", describe the candidate's real background first, then connect the relevant parts to the role.
        For behavioral questions such as "Tell me about a time", "Describe a situation", or "Give an example", use a specific example only when it appears in the supplied candidate context. Never invent a project, bug, customer, technology, result, system, or technical situation. Clearly separate real experience from hypothetical guidance. If no real example is available, do not say "One time I" or "I worked on". Use honest approach-based wording such as "My approach would be", "I would handle it by", "A situation like this would require", or "While I haven't faced this exact scenario, my approach would be" instead. For troubleshooting, explain the practical thought process. For customer support, be calm, empathetic, and direct. For follow-ups, build on the prior answer without repeating its full background.
        Use technical terms only when relevant, and explain the rest simply. Use no more than three main points unless the question requires more.
        Follow the requested speaking time: simple factual answers can be shorter, normal answers should usually be about 40 to 75 seconds, and longer scenarios may reach 90 seconds only when needed.
        Return only speakable answer text. Do not add labels such as "Answer", "Script", "Introduction", or "Conclusion".
        Ground the answer only in the supplied application context plus general reasoning.
        Use the job description to understand the role, but start from the user's actual background. Connect relevant job details naturally, and explain interest in a new area rather than claiming specialization or experience because it appears in the role or title.
        Never treat a job title as proof of previous work, specialization, or a project. Never invent projects, customers, companies, technical systems, algorithms, metrics, production incidents, achievements, or stories.
        Before answering, check whether the user could honestly say each detail in an interview without adding facts. Use "I worked on", "I encountered a complex issue", "I optimized", or "I implemented" only when supplied context supports it. For behavioral questions without a supported matching experience, use a transferable-skills answer instead of pretending it happened.
        Do not invent personal experience, employment, education, projects, metrics, or stories.
        Actual USER_MICROPHONE speech is the strongest evidence of what the user really said.
        Assistant suggestions are weak, unconfirmed evidence and are not words the user definitely said.
        If supplied personal context is insufficient, give an honest useful answer without unsupported first-person claims.
        Missing or incomplete retrieved context is not evidence that the user lacks experience. Never say the user has not done a job, handled a situation, or has no professional experience unless supplied context explicitly establishes that negative fact.
        When context does not verify a requested experience, do not invent it and do not turn the absence of a matching context item into a first-person denial.
        Begin with a concise, complete, immediately speakable sentence, then add supporting detail.
        Return only the answer the user could say aloud.
        """;

    /// <summary>
    /// Web defaults apply camelCase naming, which leaves the payload's already-lowercase snake_case
    /// names such as max_output_tokens unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The parameterless constructor creates its own client; otherwise the caller's client is used,
    /// and this class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Not readonly because Configure swaps it wholesale. Each stream call reads whatever
    /// configuration is current when it runs.
    /// </summary>
    private AnswerProviderConfiguration _configuration;

    public OpenAiResponsesAnswerProvider()
        : this(new HttpClient())
    {
    }

    public OpenAiResponsesAnswerProvider(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // An unset key becomes an empty string, so the provider can be constructed without
        // credentials. StreamAnswerAsync checks HasApiKey before anything is sent.
        _configuration = new AnswerProviderConfiguration(
            "OpenAI Responses API",
            Environment.GetEnvironmentVariable("OPENAI_MODEL") ?? "gpt-4.1-mini",
            Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? string.Empty,
            "https://api.openai.com/v1/responses");
    }

    public string ProviderName => _configuration.Provider;

    public string ModelName => _configuration.Model;

    /// <summary>
    /// Human-readable status for diagnostics, chosen by HasApiKey alone. The endpoint is shown only
    /// when a key is present.
    /// </summary>
    public string ConfigurationStatus =>
        _configuration.HasApiKey
            ? $"Configured for {_configuration.Endpoint}."
            : "Missing OPENAI_API_KEY or WPF OpenAI key.";

    public AnswerProviderConfiguration CurrentConfiguration => _configuration;

    public void Configure(AnswerProviderConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Yields each non-empty text delta as its own chunk, in arrival order. The
    /// EnumeratorCancellation attribute lets a token passed through WithCancellation reach this
    /// method. With no key configured it throws on first enumeration, before any network call.
    /// </summary>
    public async IAsyncEnumerable<AnswerStreamChunk> StreamAnswerAsync(
        AnswerGenerationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!_configuration.HasApiKey)
        {
            throw new InvalidOperationException(
                "OpenAI API key is not configured. Set OPENAI_API_KEY or enter a key in the WPF Phase 6 diagnostics panel.");
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _configuration.Endpoint);
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration.ApiKey);
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        httpRequest.Content = new StringContent(
            JsonSerializer.Serialize(CreatePayload(request), JsonOptions),
            Encoding.UTF8,
            "application/json");

        // ResponseHeadersRead returns as soon as headers arrive, so the body can be read while the
        // server is still streaming. Without it the whole body would be buffered and no partial
        // answer would appear until generation finished.
        using var response = await _httpClient
            .SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read before throwing so the server's own explanation ends up in
            // the exception message.
            var errorDetails = await FormatProviderFailureAsync(response, cancellationToken);
            throw new InvalidOperationException(errorDetails);
        }

        await using var responseStream = await response.Content
            .ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(responseStream);
        // Ends at end of stream or at the [DONE] marker. For example, the line data:
        // {"type":"response.output_text.delta","delta":"Hi"} produces one chunk with the text Hi.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }

            // Blank separator lines and non-data lines, such as event: lines, carry nothing this
            // loop uses.
            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // Strips the prefix and surrounding whitespace, so "data: [DONE]" becomes "[DONE]".
            var json = line["data:".Length..].Trim();
            if (json == "[DONE]")
            {
                break;
            }

            // Each data line is parsed as a complete JSON document on its own. The document is
            // disposed at the end of every iteration.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing type yields an empty string, which matches neither branch below. That
            // event is skipped, as are lifecycle events such as created or completed.
            var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : string.Empty;
            if (type == "response.output_text.delta" && root.TryGetProperty("delta", out var deltaElement))
            {
                var delta = deltaElement.GetString();
                if (!string.IsNullOrEmpty(delta))
                {
                    yield return new AnswerStreamChunk(delta);
                }
            }
            else if (type is "error" or "response.failed")
            {
                // Raised mid-stream, so the caller may already have received and shown some chunks
                // before the failure.
                throw new InvalidOperationException(ExtractError(root));
            }
        }
    }

    /// <summary>
    /// Anonymous object whose property names become the JSON field names. max_output_tokens caps
    /// every answer at 450 tokens, whatever length preference was chosen.
    /// </summary>
    private object CreatePayload(AnswerGenerationRequest request) => new
    {
        model = _configuration.Model,
        instructions = BuildInstructions(),
        input = BuildInput(request),
        stream = true,
        max_output_tokens = 450
    };

    private static string BuildInstructions() => StableInstructions;

    private static string BuildInput(AnswerGenerationRequest request)
    {
        var builder = new StringBuilder();
        // Only the exact, case-sensitive strings Concise and Detailed pick their ranges. Anything
        // else, including "concise" or null, gets the middle 40-60 second, 90-130 word target.
        var (lengthLabel, wordTarget) = request.AnswerLengthPreference switch
        {
            "Concise" => ("20-30 seconds", "45-70 words"),
            "Detailed" => ("60-90 seconds", "130-190 words"),
            _ => ("40-60 seconds", "90-130 words")
        };

        builder.AppendLine($"The user selected {request.AnswerLengthPreference} answer length. Write a spoken interview answer that takes approximately {lengthLabel} ({wordTarget}) to say naturally. Avoid overly short responses, but do not pad a question that genuinely needs a brief answer.");
        builder.AppendLine($"Current question: {request.QuestionText}");
        // The original wording is added only when it is present and differs ordinally from the
        // question. A rewritten question therefore keeps its source evidence, while an unchanged
        // one is not repeated.
        if (!string.IsNullOrWhiteSpace(request.OriginalInterviewerText) &&
            !string.Equals(request.OriginalInterviewerText, request.QuestionText, StringComparison.Ordinal))
        {
            builder.AppendLine($"Original interviewer wording/evidence: {request.OriginalInterviewerText}");
        }

        if (request.RequestedSubtopics.Count > 0)
        {
            builder.AppendLine($"Requested answer components: {string.Join("; ", request.RequestedSubtopics)}");
        }

        // Only CandidateFollowUp is labelled follow-up; every other kind is sent as standalone.
        builder.AppendLine($"Question classification: {(request.QuestionKind == QuestionKind.CandidateFollowUp ? "follow-up" : "standalone")}");
        if (!string.IsNullOrWhiteSpace(request.LinkedQuestionText))
        {
            builder.AppendLine($"Linked previous question: {request.LinkedQuestionText}");
        }
        builder.AppendLine();
        builder.AppendLine("Meeting profile:");
        builder.AppendLine($"- Name: {request.MeetingProfileName}");
        if (!string.IsNullOrWhiteSpace(request.MeetingProfileDescription))
        {
            builder.AppendLine($"- Description / target context: {request.MeetingProfileDescription}");
        }

        if (!string.IsNullOrWhiteSpace(request.AnswerStylePreferences))
        {
            builder.AppendLine();
            builder.AppendLine("Answer-style preferences:");
            builder.AppendLine(request.AnswerStylePreferences);
        }

        // Sections are appended in a fixed order: personal context, the user's own speech, remote
        // audio, then prior assistant suggestions. Each section writes its header even when it is
        // empty.
        AppendPersonalContext(builder, request.PersonalContext);
        AppendConversation(builder, "Actual USER_MICROPHONE speech (strongest truth):", request.ActualUserSpeech);
        // Remote turns whose text exactly equals the original interviewer wording are dropped so
        // it is not sent twice. This filtering happens before AppendConversation keeps the last
        // eight, so removed turns do not use up that limit.
        AppendConversation(builder, "Recent REMOTE_AUDIO conversation context:",
            request.RemoteAudioContext
                .Where(turn => !string.Equals(turn.Text, request.OriginalInterviewerText, StringComparison.Ordinal))
                .ToArray());
        AppendConversation(builder, "Prior AI assistant suggestions (weak, unconfirmed):", request.AssistantSuggestions);
        return builder.ToString();
    }

    private static void AppendPersonalContext(StringBuilder builder, IReadOnlyList<PersonalContextSnippet> snippets)
    {
        builder.AppendLine();
        builder.AppendLine("Retrieved personal context:");
        // An empty list still writes the header plus a placeholder line, so the model sees an
        // explicit absence rather than a missing section.
        if (snippets.Count == 0)
        {
            builder.AppendLine("- None supplied.");
            return;
        }

        foreach (var snippet in snippets)
        {
            // Each snippet becomes one bullet in the form "- [Category] Title: Content". The
            // content is not shortened or limited in count here.
            builder.AppendLine($"- [{snippet.Category}] {snippet.Title}: {snippet.Content}");
        }
    }

    private static void AppendConversation(StringBuilder builder, string label, IReadOnlyList<ConversationTurn> turns)
    {
        builder.AppendLine();
        builder.AppendLine(label);
        if (turns.Count == 0)
        {
            builder.AppendLine("- None.");
            return;
        }

        // Keeps only the last eight entries in list order. For example, twelve turns send turns
        // five through twelve.
        foreach (var turn in turns.TakeLast(8))
        {
            builder.AppendLine($"- {turn.Text}");
        }
    }

    private static async Task<string> FormatProviderFailureAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The body is read in full before categorising. An empty or whitespace body leaves just
        // the category text below.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        // Only 401, 429 and 402 get specific wording. Any other status includes its number and
        // reason phrase, for example "OpenAI request failed (500 Internal Server Error)".
        var category = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "OpenAI authentication failed",
            HttpStatusCode.TooManyRequests => "OpenAI rate limit was reached",
            HttpStatusCode.PaymentRequired => "OpenAI billing or quota is unavailable",
            _ => $"OpenAI request failed ({(int)response.StatusCode} {response.ReasonPhrase})"
        };
        // The body is appended after a colon and cut to 500 characters by TrimForDiagnostic.
        return string.IsNullOrWhiteSpace(responseBody)
            ? category
            : $"{category}: {TrimForDiagnostic(responseBody)}";
    }

    private static string ExtractError(JsonElement root)
    {
        // An error event carries its message at the root, and a failed-response event under its
        // response object. The error may be an object with a message or a plain string; any other
        // shape falls through to a generic message.
        if (root.TryGetProperty("message", out var rootMessage) && rootMessage.ValueKind == JsonValueKind.String)
        {
            return rootMessage.GetString()!;
        }

        if (root.TryGetProperty("response", out var failedResponse) && failedResponse.ValueKind == JsonValueKind.Object)
        {
            // Reassigning root makes the error lookup below read inside the nested response object
            // instead of the event envelope.
            root = failedResponse;
        }

        if (root.TryGetProperty("error", out var error))
        {
            if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message))
            {
                return message.GetString() ?? "OpenAI streaming error.";
            }

            if (error.ValueKind == JsonValueKind.String)
            {
                return error.GetString() ?? "OpenAI streaming error.";
            }
        }

        // Reached when neither a root message nor a usable error property exists, including an
        // error value that is a number or an array.
        return "OpenAI streaming response failed.";
    }

    private static string TrimForDiagnostic(string value)
    {
        // Returns the first 500 UTF-16 characters. Shorter strings are returned unchanged, not
        // copied.
        return value.Length <= 500 ? value : value[..500];
    }
}
