using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class ContextImportServiceTests : IAsyncLifetime
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mqa_{Guid.NewGuid():N}", "store.db");
    private readonly WinSqliteMeetingDataStore _store;
    private readonly FakeProvider _provider = new();
    private readonly ContextImportService _service;

    public ContextImportServiceTests()
    {
        _store = new(_path);
        _service = new(_store, _provider);
    }

    public async Task InitializeAsync()
    {
        await _store.InitializeAsync();
        await _store.UpsertMeetingProfileAsync(new("p1", "Acme", "Engineer", "", "", "", "Standard", true, "", true));
    }

    public Task DisposeAsync()
    {
        Directory.Delete(Path.GetDirectoryName(_path)!, true);
        return Task.CompletedTask;
    }

    private static CandidatePersonalContextEntry Candidate(PersonalContextScope scope, string? profileId, string content = "Led a team of five.")
        => new("WorkExperience", "Team lead", content, ["lead"], "ResumeText", "Pasted resume text", scope, profileId, 0.8, CandidateReviewState.Unapproved);

    [Theory]
    [InlineData(PersonalContextScope.InterviewProfile, "p1")]
    [InlineData(PersonalContextScope.Reusable, null)]
    public async Task Extracted_candidates_await_review_in_the_requested_scope(PersonalContextScope scope, string? expectedProfileId)
    {
        var result = await _service.ExtractCandidatesAsync(new(ContextImportSourceKind.ResumeText, "Resume text", "Pasted resume text", "p1", scope));

        var expected = Candidate(scope, expectedProfileId);
        var candidate = Assert.Single(result.Candidates);
        Assert.True(result.IsSuccess);
        Assert.Equal(expected, candidate with { Tags = expected.Tags });
        Assert.Equal(expected.Tags, candidate.Tags);
        Assert.Empty(await _store.ListPersonalContextEntriesAsync("p1"));
    }

    [Fact]
    public async Task Blank_text_fails_without_calling_the_provider_and_a_provider_failure_is_passed_on()
    {
        var blank = await _service.ExtractCandidatesAsync(new(ContextImportSourceKind.JobDescriptionText, "  ", "", "p1", PersonalContextScope.InterviewProfile));
        _provider.Failure = "Extraction is not configured.";
        var failed = await _service.ExtractCandidatesAsync(new(ContextImportSourceKind.JobDescriptionText, "Job", "", "p1", PersonalContextScope.InterviewProfile));

        Assert.False(blank.IsSuccess);
        Assert.NotEmpty(blank.ErrorMessage);
        Assert.Equal(1, _provider.Calls);
        Assert.Equal((false, "Extraction is not configured.", 0), (failed.IsSuccess, failed.ErrorMessage, failed.Candidates.Count));
    }

    [Theory]
    [InlineData(PersonalContextScope.InterviewProfile, "p1")]
    // A reusable note is stored without the profile the page passes along.
    [InlineData(PersonalContextScope.Reusable, null)]
    public async Task Approval_writes_the_note_in_its_scope(PersonalContextScope scope, string? storedProfileId)
    {
        var approval = await _service.ApproveAsync(Candidate(scope, null), "p1");

        Assert.Equal((true, false, CandidateReviewState.Approved), (approval.Persisted, approval.WasDuplicate, approval.Candidate.ReviewState));
        var entry = Assert.Single(await _store.ListPersonalContextEntriesAsync("p1"));
        Assert.Equal((scope, storedProfileId, "Team lead", "Led a team of five.", "ResumeText", true),
            (entry.Scope, entry.MeetingProfileId, entry.Title, entry.Content, entry.SourceKind, entry.IsActive));
    }

    [Fact]
    public async Task Approving_content_already_in_the_library_is_skipped_as_a_duplicate()
    {
        await _service.ApproveAsync(Candidate(PersonalContextScope.Reusable, null), null);

        var again = await _service.ApproveAsync(Candidate(PersonalContextScope.InterviewProfile, "p1", " led a team of FIVE "), "p1");

        Assert.Equal((false, true, CandidateReviewState.Approved), (again.Persisted, again.WasDuplicate, again.Candidate.ReviewState));
        Assert.Single(await _store.ListPersonalContextEntriesAsync("p1"));
    }

    [Fact]
    public async Task Rejected_or_already_decided_candidates_are_never_written()
    {
        var rejected = _service.Reject(Candidate(PersonalContextScope.Reusable, null));
        var approval = await _service.ApproveAsync(rejected, "p1");

        Assert.Equal(CandidateReviewState.Rejected, rejected.ReviewState);
        Assert.Equal((rejected, false, false), (approval.Candidate, approval.Persisted, approval.WasDuplicate));
        Assert.Empty(await _store.ListPersonalContextEntriesAsync("p1"));
    }

    [Fact]
    public async Task Onboarding_answers_become_reusable_candidates_and_no_answers_fail_without_a_call()
    {
        var question = new GuidedOnboardingQuestion("Skill", "Which skills?");

        var empty = await _service.ExtractGuidedOnboardingCandidatesAsync(new("p1", [], "Guided voice onboarding interview"));
        var result = await _service.ExtractGuidedOnboardingCandidatesAsync(new("p1", [new(question, "SQL and C#")], "Guided voice onboarding interview"));

        Assert.False(empty.IsSuccess);
        Assert.Equal(1, _provider.Calls);
        var candidate = Assert.Single(result.Candidates);
        Assert.Equal((PersonalContextScope.Reusable, null, "Guided voice onboarding interview", CandidateReviewState.Unapproved),
            (candidate.Scope, candidate.MeetingProfileId, candidate.SourceDescription, candidate.ReviewState));
    }

    [Fact]
    public async Task Onboarding_extraction_needs_a_provider_that_supports_it()
    {
        var service = new ContextImportService(_store, new PlainProvider());

        var result = await service.ExtractGuidedOnboardingCandidatesAsync(new("", [new(new("Skill", "Which skills?"), "SQL")], "Guided"));

        Assert.False(result.IsSuccess);
    }

    private sealed class FakeProvider : IContextCandidateExtractionProvider, IGuidedOnboardingCandidateExtractionProvider
    {
        public string? Failure { get; set; }
        public int Calls { get; private set; }

        public Task<ContextExtractionProviderResult> ExtractAsync(ContextImportRequest request, CancellationToken cancellationToken = default) => Result();

        public Task<ContextExtractionProviderResult> ExtractGuidedOnboardingAsync(GuidedOnboardingExtractionRequest request, CancellationToken cancellationToken = default) => Result();

        private Task<ContextExtractionProviderResult> Result()
        {
            Calls++;
            return Task.FromResult(Failure is null
                ? new ContextExtractionProviderResult(true, [new("WorkExperience", "Team lead", "Led a team of five.", ["lead"], CandidateContextKind.PersonalFact, 0.8)])
                : ContextExtractionProviderResult.Failure(Failure));
        }
    }

    private sealed class PlainProvider : IContextCandidateExtractionProvider
    {
        public Task<ContextExtractionProviderResult> ExtractAsync(ContextImportRequest request, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException("not expected");
    }
}
