using System.Net;
using System.Text.Json;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Infrastructure.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.AI;

public sealed class OpenAiResponsesContextExtractionProviderTests
{
    private static (OpenAiResponsesContextExtractionProvider Provider, StubHttpHandler Handler) Create(string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var handler = new StubHttpHandler(body, status);
        var provider = new OpenAiResponsesContextExtractionProvider(new HttpClient(handler));
        provider.Configure(StubHttpHandler.Configuration);
        return (provider, handler);
    }

    private static ContextImportRequest Request(ContextImportSourceKind kind) =>
        new(kind, "Support engineer at Acme, 2019-2023. Built a ticket triage tool.", "Pasted text", null, PersonalContextScope.Reusable);

    private static string[] SchemaValues(JsonElement payload, string property) => payload
        .GetProperty("text").GetProperty("format").GetProperty("schema").GetProperty("properties")
        .GetProperty("candidates").GetProperty("items").GetProperty("properties").GetProperty(property)
        .GetProperty("enum").EnumerateArray().Select(x => x.GetString()!).ToArray();

    [Fact]
    public async Task A_structured_resume_extraction_becomes_candidates()
    {
        var (provider, handler) = Create(StubHttpHandler.Envelope(
            """
            {"candidates":[{"category":"WorkExperience","title":"Support engineer at Acme","content":"Worked as a support engineer at Acme from 2019 to 2023.","tags":["support","acme"],"context_kind":"personal_fact","confidence":0.9},
                           {"category":"Project","title":"Ticket triage tool","content":"Built a ticket triage tool.","tags":[],"context_kind":"personal_fact","confidence":1}]}
            """));

        var result = await provider.ExtractAsync(Request(ContextImportSourceKind.ResumeText));

        Assert.True(result.IsSuccess);
        Assert.Equal(2, result.Candidates.Count);
        var first = result.Candidates[0];
        Assert.Equal(("WorkExperience", "Support engineer at Acme", CandidateContextKind.PersonalFact, 0.9),
            (first.Category, first.Title, first.ContextKind, first.Confidence));
        Assert.Equal(["support", "acme"], first.Tags);
        Assert.Equal(["WorkExperience", "Education", "Project", "Skill"], SchemaValues(handler.Payload, "category"));
        Assert.Equal(["personal_fact"], SchemaValues(handler.Payload, "context_kind"));
        Assert.Equal(Request(ContextImportSourceKind.ResumeText).SourceText, handler.Payload.GetProperty("input").GetString());
    }

    [Fact]
    public async Task A_job_description_asks_for_role_context_only()
    {
        var (provider, handler) = Create(StubHttpHandler.Envelope(
            """{"candidates":[{"category":"RoleRequirement","title":"Ticket triage","content":"The role requires triaging tickets.","tags":[],"context_kind":"role_context","confidence":0.8}]}"""));

        var result = await provider.ExtractAsync(Request(ContextImportSourceKind.JobDescriptionText));

        Assert.Equal(CandidateContextKind.RoleContext, Assert.Single(result.Candidates).ContextKind);
        Assert.Equal(["TargetRole", "TargetCompany", "RoleRequirement"], SchemaValues(handler.Payload, "category"));
        Assert.Equal(["role_context"], SchemaValues(handler.Payload, "context_kind"));
    }

    [Fact]
    public async Task Guided_onboarding_sends_each_answer_with_its_question()
    {
        var (provider, handler) = Create(StubHttpHandler.Envelope("""{"candidates":[]}"""));
        var question = new GuidedOnboardingQuestion("CareerGoal", "What kind of role are you looking for?");

        var result = await provider.ExtractGuidedOnboardingAsync(
            new GuidedOnboardingExtractionRequest("", [new GuidedOnboardingAnswer(question, "A support lead role.")], "Guided voice onboarding interview"));

        Assert.True(result.IsSuccess);
        Assert.Empty(result.Candidates);
        var sent = Assert.Single(handler.Input.EnumerateArray().ToArray());
        Assert.Equal("CareerGoal", sent.GetProperty("topic").GetString());
        Assert.Equal(question.Prompt, sent.GetProperty("question").GetString());
        Assert.Equal("A support lead role.", sent.GetProperty("answer").GetString());
    }

    [Theory]
    [InlineData("not json at all", "malformed structured extraction output")]
    [InlineData("""{"items":[]}""", "missing the candidates array")]
    [InlineData("""{"candidates":[{"category":"Skill","title":" ","content":"C#","tags":[],"context_kind":"personal_fact","confidence":0.5}]}""", "incomplete candidate")]
    [InlineData("""{"candidates":[{"category":"Skill","title":"C#","content":"C#","tags":[1],"context_kind":"personal_fact","confidence":0.5}]}""", "invalid tag")]
    [InlineData("""{"candidates":[{"category":"Skill","title":"C#","content":"C#","tags":[],"context_kind":"personal_fact","confidence":1.5}]}""", "invalid context kind or confidence")]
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

    [Theory]
    [InlineData("""{"output":[{"type":"message","content":[{"type":"refusal","refusal":"I can't help with that."}]}]}""", HttpStatusCode.OK, "I can't help with that.")]
    [InlineData("""{"output":[]}""", HttpStatusCode.OK, "returned no structured extraction output")]
    [InlineData("quota exceeded", HttpStatusCode.PaymentRequired, "OpenAI billing or quota is unavailable: quota exceeded")]
    public async Task Refusals_empty_replies_and_failed_statuses_are_failures(string body, HttpStatusCode status, string expected)
    {
        var (provider, _) = Create(body, status);

        var result = await provider.ExtractAsync(Request(ContextImportSourceKind.JobDescriptionText));

        Assert.False(result.IsSuccess);
        Assert.Contains(expected, result.ErrorMessage);
    }
}
