using System.Text.Json;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Infrastructure.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.AI;

public sealed class OpenAiResponsesContextExtractionProviderTests
{
    private static (OpenAiResponsesContextExtractionProvider Provider, StubHttpHandler Handler) Create(string body)
    {
        var handler = new StubHttpHandler(body);
        var provider = new OpenAiResponsesContextExtractionProvider(new HttpClient(handler));
        provider.Configure(StubHttpHandler.Configuration);
        return (provider, handler);
    }

    private static ContextImportRequest Request(ContextImportSourceKind kind) =>
        new(kind, "Support engineer at Acme, 2019-2023. Built a ticket triage tool.", "Pasted text", null, PersonalContextScope.Reusable);

    /// <summary>
    /// Walks the JSON schema sent under text.format and returns the enum allowed for one candidate
    /// property.
    /// </summary>
    private static string[] SchemaValues(JsonElement payload, string property) => payload
        .GetProperty("text").GetProperty("format").GetProperty("schema").GetProperty("properties")
        .GetProperty("candidates").GetProperty("items").GetProperty("properties").GetProperty(property)
        .GetProperty("enum").EnumerateArray().Select(x => x.GetString()!).ToArray();

    /// <summary>
    /// The source kind decides both the allowed categories and the single allowed context_kind
    /// value. The reply is then read as the matching CandidateContextKind.
    /// </summary>
    [Theory]
    [InlineData(ContextImportSourceKind.ResumeText, "WorkExperience|Education|Project|Skill", "personal_fact", CandidateContextKind.PersonalFact)]
    [InlineData(ContextImportSourceKind.JobDescriptionText, "TargetRole|TargetCompany|RoleRequirement", "role_context", CandidateContextKind.RoleContext)]
    public async Task The_source_kind_sets_the_schema_and_the_reply_is_read_with_it(ContextImportSourceKind kind, string categories, string contextKind, CandidateContextKind expected)
    {
        var (provider, handler) = Create(StubHttpHandler.Envelope(
            $$"""{"candidates":[{"category":"Skill","title":"Ticket triage","content":"Triaging tickets.","tags":["support"],"context_kind":"{{contextKind}}","confidence":0.8}]}"""));

        var result = await provider.ExtractAsync(Request(kind));

        Assert.Equal(expected, Assert.Single(result.Candidates).ContextKind);
        Assert.Equal(categories, string.Join('|', SchemaValues(handler.Payload, "category")));
        Assert.Equal([contextKind], SchemaValues(handler.Payload, "context_kind"));
        // The source text is sent as the whole input, with nothing added around it.
        Assert.Equal(Request(kind).SourceText, handler.Payload.GetProperty("input").GetString());
    }

    /// <summary>
    /// Each row breaks one rule: the text is not JSON, the root property is wrong, the title is
    /// blank, a tag is not a string, or context_kind is unknown. Every failure message ends with
    /// the same suffix.
    /// </summary>
    [Theory]
    [InlineData("not json at all", "malformed structured extraction output")]
    [InlineData("""{"items":[]}""", "missing the candidates array")]
    [InlineData("""{"candidates":[{"category":"Skill","title":" ","content":"C#","tags":[],"context_kind":"personal_fact","confidence":0.5}]}""", "incomplete candidate")]
    [InlineData("""{"candidates":[{"category":"Skill","title":"C#","content":"C#","tags":[1],"context_kind":"personal_fact","confidence":0.5}]}""", "invalid tag")]
    [InlineData("""{"candidates":[{"category":"Skill","title":"C#","content":"C#","tags":[],"context_kind":"guess","confidence":0.5}]}""", "invalid context kind or confidence")]
    public async Task Malformed_output_creates_no_candidates(string outputText, string expected)
    {
        var (provider, _) = Create(StubHttpHandler.Envelope(outputText));

        var result = await provider.ExtractAsync(Request(ContextImportSourceKind.ResumeText));

        Assert.False(result.IsSuccess);
        Assert.Empty(result.Candidates);
        Assert.Contains(expected, result.ErrorMessage);
        Assert.EndsWith("No candidates were created.", result.ErrorMessage);
    }

    /// <summary>
    /// A refusal's own text is reported. An empty output array is an error rather than a success
    /// with zero candidates.
    /// </summary>
    [Theory]
    [InlineData("""{"output":[{"type":"message","content":[{"type":"refusal","refusal":"I can't help with that."}]}]}""", "I can't help with that.")]
    [InlineData("""{"output":[]}""", "returned no structured extraction output")]
    public async Task Refusals_and_empty_replies_are_failures(string body, string expected)
    {
        var (provider, _) = Create(body);

        var result = await provider.ExtractAsync(Request(ContextImportSourceKind.JobDescriptionText));

        Assert.False(result.IsSuccess);
        Assert.Contains(expected, result.ErrorMessage);
    }
}
