/*
 * Drives GuidedOnboardingWorkflow through its question states and feeds the answers it collects to
 * ContextImportService. Speech transcripts and typed edits fill an editable answer. Next commits
 * that answer, Skip leaves the question out, Back restores an earlier answer, and Cancel discards
 * everything. When the last question is passed, the workflow completes and exposes its Answers for
 * extraction.
 */
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using MeetingQuestionAssistant.Infrastructure.AI;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using MeetingQuestionAssistant.Tests.AI;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class GuidedOnboardingWorkflowTests
{
    /// <summary>
    /// Builds a microphone transcript event that is either partial or final, so the tests can
    /// simulate speech as it arrives.
    /// </summary>
    private static SpeechToTextTranscript Heard(string text, bool final)
        => new(AudioSourceKind.LocalMicrophone, final ? TranscriptEventType.FinalTranscript : TranscriptEventType.PartialTranscript, text, "s1");

    [Fact]
    public async Task Spoken_answers_become_reusable_review_candidates()
    {
        var workflow = new GuidedOnboardingWorkflow();
        workflow.Start();
        var first = workflow.CurrentQuestion!;
        // A partial transcript is only shown live; it does not enter the editable answer.
        workflow.CaptureTranscript(Heard("I build", false));
        Assert.Equal(("I build", ""), (workflow.LivePartialTranscript, workflow.EditableAnswer));
        workflow.CaptureTranscript(Heard("I build APIs.", true));
        workflow.CaptureTranscript(Heard("Mostly in C#.", true));
        // Final transcripts are appended with a single space between them, and the live partial
        // text is cleared.
        Assert.Equal(("", "I build APIs. Mostly in C#."), (workflow.LivePartialTranscript, workflow.EditableAnswer));
        // Next is called until the state leaves Questioning, so the test does not depend on how
        // many questions exist.
        while (workflow.State == GuidedOnboardingState.Questioning)
            workflow.Next();

        // As the page joins them: the import service over the store and the OpenAI extraction provider.
        var handler = new StubHttpHandler(StubHttpHandler.Envelope(
            """{"candidates":[{"category":"Skill","title":"APIs in C#","content":"Builds APIs, mostly in C#.","tags":[],"context_kind":"personal_fact","confidence":0.9}]}"""));
        var provider = new OpenAiResponsesContextExtractionProvider(new HttpClient(handler));
        provider.Configure(StubHttpHandler.Configuration);
        // InitializeAsync is not called on this store, since only extraction is exercised here.
        var service = new ContextImportService(new WinSqliteMeetingDataStore(Path.Combine(Path.GetTempPath(), "unused.db")), provider);
        var result = await service.ExtractGuidedOnboardingCandidatesAsync(new("p1", workflow.Answers, "Guided voice onboarding interview"));

        // The request input is an array with one element per committed answer. Each element
        // carries the question's topic and prompt and the answer text.
        var sent = Assert.Single(handler.Input.EnumerateArray());
        Assert.Equal((first.Topic, first.Prompt, "I build APIs. Mostly in C#."),
            (sent.GetProperty("topic").GetString(), sent.GetProperty("question").GetString(), sent.GetProperty("answer").GetString()));
        var candidate = Assert.Single(result.Candidates);
        // Onboarding candidates come back as Reusable with no profile id, even though "p1" was
        // passed in.
        Assert.Equal(("Builds APIs, mostly in C#.", PersonalContextScope.Reusable, null, "GuidedOnboarding", CandidateReviewState.Unapproved),
            (candidate.Content, candidate.Scope, candidate.MeetingProfileId, candidate.SourceKind, candidate.ReviewState));
    }

    [Fact]
    public void Next_commits_skip_leaves_out_back_restores_and_the_last_question_completes()
    {
        var workflow = new GuidedOnboardingWorkflow();
        workflow.Start();
        var first = workflow.CurrentQuestion!;

        // The surrounding spaces are trimmed when Next commits the answer, as the check at index 0
        // shows.
        workflow.UpdateEditableAnswer(" Backend engineer ");
        workflow.Next();
        workflow.UpdateEditableAnswer("Not sure yet");
        // Skip moves on from question 1 without recording "Not sure yet".
        workflow.Skip();
        workflow.UpdateEditableAnswer("Draft kept");
        workflow.Back();
        // Going back to the skipped question shows an empty answer.
        Assert.Equal((1, ""), (workflow.CurrentIndex, workflow.EditableAnswer));
        workflow.Back();
        // Going back to question 0 restores its committed, trimmed answer.
        Assert.Equal((0, "Backend engineer"), (workflow.CurrentIndex, workflow.EditableAnswer));
        workflow.Next();
        workflow.Next();
        // The draft typed at index 2 before Back survives the round trip.
        Assert.Equal((2, "Draft kept"), (workflow.CurrentIndex, workflow.EditableAnswer));
        var third = workflow.CurrentQuestion!;
        while (workflow.State == GuidedOnboardingState.Questioning)
            workflow.Next();

        Assert.Null(workflow.CurrentQuestion);
        Assert.Equal(GuidedOnboardingState.Completed, workflow.State);
        // Only the committed answers to questions 0 and 2 appear; the skipped question 1 is
        // absent.
        Assert.Equal([(first, "Backend engineer"), (third, "Draft kept")], workflow.Answers.Select(x => (x.Question, x.Answer)));
    }

    [Fact]
    public void Cancel_discards_the_answers_and_ignores_later_speech()
    {
        var workflow = new GuidedOnboardingWorkflow();
        workflow.Start();
        workflow.UpdateEditableAnswer("Backend engineer");
        workflow.Next();

        // Cancelling after one committed answer discards that answer too.
        workflow.Cancel();
        workflow.CaptureTranscript(Heard("late", true));

        // The late final transcript is ignored once the workflow is cancelled, so the editable
        // answer stays empty.
        Assert.Equal((GuidedOnboardingState.Cancelled, 0, "", null), (workflow.State, workflow.Answers.Count, workflow.EditableAnswer, workflow.CurrentQuestion));
    }
}
