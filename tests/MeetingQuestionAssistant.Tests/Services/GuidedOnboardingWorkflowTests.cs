using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class GuidedOnboardingWorkflowTests
{
    private static SpeechToTextTranscript Heard(string text, bool final)
        => new(AudioSourceKind.LocalMicrophone, final ? TranscriptEventType.FinalTranscript : TranscriptEventType.PartialTranscript, text, "s1");

    [Fact]
    public void Partials_are_only_shown_and_finals_are_appended_to_the_editable_answer()
    {
        var workflow = new GuidedOnboardingWorkflow();
        workflow.Start();

        workflow.CaptureTranscript(Heard("I build", false));
        Assert.Equal(("I build", ""), (workflow.LivePartialTranscript, workflow.EditableAnswer));
        workflow.CaptureTranscript(Heard("I build APIs.", true));
        workflow.CaptureTranscript(Heard("Mostly in C#.", true));

        Assert.Equal(("", "I build APIs. Mostly in C#."), (workflow.LivePartialTranscript, workflow.EditableAnswer));
    }

    [Fact]
    public void Next_commits_skip_leaves_out_back_restores_and_the_last_question_completes()
    {
        var workflow = new GuidedOnboardingWorkflow();
        workflow.Start();
        var first = workflow.CurrentQuestion!;

        workflow.UpdateEditableAnswer(" Backend engineer ");
        workflow.Next();
        workflow.UpdateEditableAnswer("Not sure yet");
        workflow.Skip();
        workflow.UpdateEditableAnswer("Draft kept");
        workflow.Back();
        Assert.Equal((1, ""), (workflow.CurrentIndex, workflow.EditableAnswer));
        workflow.Back();
        Assert.Equal((0, "Backend engineer"), (workflow.CurrentIndex, workflow.EditableAnswer));
        workflow.Next();
        workflow.Next();
        Assert.Equal((2, "Draft kept"), (workflow.CurrentIndex, workflow.EditableAnswer));
        var third = workflow.CurrentQuestion!;
        while (workflow.State == GuidedOnboardingState.Questioning)
            workflow.Next();

        Assert.Null(workflow.CurrentQuestion);
        Assert.Equal(GuidedOnboardingState.Completed, workflow.State);
        Assert.Equal([(first, "Backend engineer"), (third, "Draft kept")], workflow.Answers.Select(x => (x.Question, x.Answer)));
    }

    [Fact]
    public void Cancel_discards_the_answers_and_ignores_later_speech()
    {
        var workflow = new GuidedOnboardingWorkflow();
        workflow.Start();
        workflow.UpdateEditableAnswer("Backend engineer");
        workflow.Next();

        workflow.Cancel();
        workflow.CaptureTranscript(Heard("late", true));

        Assert.Equal((GuidedOnboardingState.Cancelled, 0, "", null), (workflow.State, workflow.Answers.Count, workflow.EditableAnswer, workflow.CurrentQuestion));
    }
}
