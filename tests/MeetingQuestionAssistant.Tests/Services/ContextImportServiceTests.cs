/*
 * Runs ContextImportService against a real SQLite store in a throwaway folder, with the OpenAI
 * extraction provider talking to a stubbed HTTP handler. Extraction only returns unapproved
 * candidates. Only ApproveAsync writes personal context entries. The tests cover the scope and
 * profile each entry is stored with, rejection, blank input and provider failures, and duplicate
 * content.
 */
using System.Net;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using MeetingQuestionAssistant.Infrastructure.AI;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using MeetingQuestionAssistant.Tests.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class ContextImportServiceTests : IAsyncLifetime
{
    /// <summary>
    /// The GUID gives each test instance its own folder, so tests running in parallel never share a
    /// database file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mqa_{Guid.NewGuid():N}", "store.db");
    private readonly WinSqliteMeetingDataStore _store;

    public ContextImportServiceTests() => _store = new(_path);

    public async Task InitializeAsync()
    {
        await _store.InitializeAsync();
        // Profile "p1" is seeded because the candidates and approvals below refer to it.
        await _store.UpsertMeetingProfileAsync(new("p1", "Acme", "Engineer", "", "", "", "Standard", true, "", true));
    }

    public Task DisposeAsync()
    {
        // Deleting the folder recursively removes the database together with any side files SQLite
        // left next to it.
        Directory.Delete(Path.GetDirectoryName(_path)!, true);
        return Task.CompletedTask;
    }

    // As the page joins them: the service over the store and the OpenAI extraction provider.
    private ContextImportService Service(StubHttpHandler handler)
    {
        var provider = new OpenAiResponsesContextExtractionProvider(new HttpClient(handler));
        provider.Configure(StubHttpHandler.Configuration);
        return new(_store, provider);
    }

    /// <summary>
    /// Each row passes "p1" into the request; the expected profile id shows whether the scope keeps
    /// it.
    /// </summary>
    [Theory]
    [InlineData(PersonalContextScope.InterviewProfile, "p1")]
    // A reusable note is stored without the profile the page passes along.
    [InlineData(PersonalContextScope.Reusable, null)]
    public async Task Pasted_resume_text_becomes_review_candidates_and_only_approved_ones_are_written_in_their_scope(PersonalContextScope scope, string? profileId)
    {
        var service = Service(new StubHttpHandler(StubHttpHandler.Envelope(
            """
            {"candidates":[{"category":"WorkExperience","title":"Team lead","content":"Led a team of five.","tags":["lead"],"context_kind":"personal_fact","confidence":0.8},
                           {"category":"Skill","title":"SQL","content":"Writes SQL.","tags":[],"context_kind":"personal_fact","confidence":0.6}]}
            """)));

        // The extracted candidates take their scope, source kind and description from the request,
        // not from the model's JSON.
        var result = await service.ExtractCandidatesAsync(new(ContextImportSourceKind.ResumeText, "Resume text", "Pasted resume text", "p1", scope));
        Assert.True(result.IsSuccess);
        Assert.All(result.Candidates, c => Assert.Equal((scope, profileId, "ResumeText", "Pasted resume text", CandidateReviewState.Unapproved),
            (c.Scope, c.MeetingProfileId, c.SourceKind, c.SourceDescription, c.ReviewState)));
        // Extraction alone must leave the library empty.
        Assert.Empty(await _store.ListPersonalContextEntriesAsync("p1"));

        var approval = await service.ApproveAsync(result.Candidates[0], "p1");
        var rejected = service.Reject(result.Candidates[1]);
        // A candidate that was already rejected stays rejected and is not persisted, even when
        // approved afterwards.
        var lateApproval = await service.ApproveAsync(rejected, "p1");

        Assert.Equal((true, false, CandidateReviewState.Approved), (approval.Persisted, approval.WasDuplicate, approval.Candidate.ReviewState));
        Assert.Equal((CandidateReviewState.Rejected, false), (lateApproval.Candidate.ReviewState, lateApproval.Persisted));
        var entry = Assert.Single(await _store.ListPersonalContextEntriesAsync("p1"));
        Assert.Equal((scope, profileId, "WorkExperience", "Team lead", "Led a team of five.", "lead", true),
            (entry.Scope, entry.MeetingProfileId, entry.Category, entry.Title, entry.Content, entry.Tags.Single(), entry.IsActive));
    }

    [Fact]
    public async Task Blank_text_sends_nothing_and_a_provider_failure_is_passed_on()
    {
        var handler = new StubHttpHandler("quota exceeded", HttpStatusCode.PaymentRequired);
        var service = Service(handler);

        // Whitespace-only text fails before any HTTP request is made, which the empty
        // handler.Requests confirms.
        var blank = await service.ExtractCandidatesAsync(new(ContextImportSourceKind.JobDescriptionText, "  ", "", "p1", PersonalContextScope.InterviewProfile));
        Assert.Empty(handler.Requests);
        var failed = await service.ExtractCandidatesAsync(new(ContextImportSourceKind.JobDescriptionText, "Job", "", "p1", PersonalContextScope.InterviewProfile));

        Assert.False(blank.IsSuccess);
        Assert.NotEmpty(blank.ErrorMessage);
        // A 402 status is turned into a billing or quota message that includes the response body,
        // and no candidates are returned.
        Assert.Equal((false, "OpenAI billing or quota is unavailable: quota exceeded", 0), (failed.IsSuccess, failed.ErrorMessage, failed.Candidates.Count));
    }

    [Fact]
    public async Task Approving_content_already_in_the_library_is_skipped_as_a_duplicate()
    {
        var service = Service(new StubHttpHandler("{}"));
        CandidatePersonalContextEntry Candidate(PersonalContextScope scope, string? profileId, string content)
            => new("WorkExperience", "Team lead", content, [], "ResumeText", "Pasted resume text", scope, profileId, 0.8, CandidateReviewState.Unapproved);
        await service.ApproveAsync(Candidate(PersonalContextScope.Reusable, null, "Led a team of five."), null);

        // The content differs only in case and surrounding spaces, and the scope differs too. It
        // is still treated as a duplicate, so it counts as approved but nothing new is written.
        var again = await service.ApproveAsync(Candidate(PersonalContextScope.InterviewProfile, "p1", " led a team of FIVE "), "p1");

        Assert.Equal((false, true, CandidateReviewState.Approved), (again.Persisted, again.WasDuplicate, again.Candidate.ReviewState));
        Assert.Single(await _store.ListPersonalContextEntriesAsync("p1"));
    }

    [Fact]
    public async Task Onboarding_without_answers_fails_without_a_request()
    {
        var handler = new StubHttpHandler("{}");

        // An empty answer list fails before any request is sent.
        var result = await Service(handler).ExtractGuidedOnboardingCandidatesAsync(new("p1", [], "Guided voice onboarding interview"));

        Assert.False(result.IsSuccess);
        Assert.Empty(handler.Requests);
    }
}
