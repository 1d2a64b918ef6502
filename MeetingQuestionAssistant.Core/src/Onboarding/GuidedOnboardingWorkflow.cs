/*
 * Runs guided onboarding as a small state machine over a fixed question list. Start clears earlier
 * answers and enters Questioning. CaptureTranscript, Next, Skip and Back then act on the current
 * question, and each does nothing outside Questioning; UpdateEditableAnswer has no such check.
 * Answers are committed into one slot per question, so moving back and forward reloads them into
 * EditableAnswer. The last Next or Skip sets Completed, and Cancel discards every answer.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Services;

/// <summary>
/// Walks the fixed onboarding questions. Partial microphone transcripts are only shown; final ones
/// are appended to the editable answer, which Next commits and Skip leaves out.
/// </summary>
public sealed class GuidedOnboardingWorkflow
{
    // Topics are the categories the guided extraction understands.
    private static readonly GuidedOnboardingQuestion[] Questions =
    [
        new("TargetRole", "What kind of role are you interviewing for, and what draws you to it?"),
        new("WorkExperience", "Walk me through your most relevant work experience."),
        new("Project", "Describe a project you are proud of and what you personally did on it."),
        new("Story", "Tell me about a challenge you handled at work and how it turned out."),
        new("Skill", "Which skills do you most want an interviewer to notice?"),
        new("Education", "What education, training or certifications should interviewers know about?"),
        new("CareerGoal", "Where do you want your career to go in the next few years?"),
        new("AnswerStylePreference", "How do you like your interview answers to sound: length, tone, level of detail?")
    ];

    /// <summary>
    /// One slot per question; null means skipped, blank or never committed, and such slots are left
    /// out of Answers.
    /// </summary>
    private readonly string?[] _answers = new string?[Questions.Length];

    public GuidedOnboardingState State { get; private set; } = GuidedOnboardingState.NotStarted;
    public int CurrentIndex { get; private set; }
    public int QuestionCount => Questions.Length;
    /// <summary>
    /// Null outside Questioning, so callers cannot rely on a current question after completion or
    /// cancel.
    /// </summary>
    public GuidedOnboardingQuestion? CurrentQuestion => State == GuidedOnboardingState.Questioning ? Questions[CurrentIndex] : null;
    public string EditableAnswer { get; private set; } = string.Empty;
    public string LivePartialTranscript { get; private set; } = string.Empty;

    /// <summary>The committed, non-blank answers in question order.</summary>
    public IReadOnlyList<GuidedOnboardingAnswer> Answers => Questions
        .Select((question, index) => (question, answer: _answers[index]))
        .Where(x => !string.IsNullOrWhiteSpace(x.answer))
        .Select(x => new GuidedOnboardingAnswer(x.question, x.answer!))
        .ToArray();

    public void Start()
    {
        // Restarting after completion or cancel starts clean; earlier answers are not reused.
        Array.Clear(_answers);
        State = GuidedOnboardingState.Questioning;
        MoveTo(0);
    }

    public void CaptureTranscript(SpeechToTextTranscript transcript)
    {
        if (State != GuidedOnboardingState.Questioning)
            return;
        if (!transcript.IsFinal)
        {
            LivePartialTranscript = transcript.Text;
            return;
        }
        LivePartialTranscript = string.Empty;
        if (!string.IsNullOrWhiteSpace(transcript.Text))
            EditableAnswer = string.IsNullOrWhiteSpace(EditableAnswer) ? transcript.Text.Trim() : $"{EditableAnswer.TrimEnd()} {transcript.Text.Trim()}";
    }

    /// <summary>
    /// Replaces the text wholesale, even outside Questioning; nothing is committed until Next, Skip
    /// or Back.
    /// </summary>
    public void UpdateEditableAnswer(string text) => EditableAnswer = text;

    public void Next() => Advance(EditableAnswer);

    /// <summary>
    /// Skip stores null, which also drops an answer kept earlier for this question by Back.
    /// </summary>
    public void Skip() => Advance(null);

    /// <summary>The current text is kept for its question, so going forward again does not lose it.</summary>
    public void Back()
    {
        if (State != GuidedOnboardingState.Questioning || CurrentIndex == 0)
            return;
        // Commit has to run before MoveTo, because MoveTo overwrites EditableAnswer with the
        // earlier question's answer.
        Commit(EditableAnswer);
        MoveTo(CurrentIndex - 1);
    }

    public void Cancel()
    {
        Array.Clear(_answers);
        State = GuidedOnboardingState.Cancelled;
        // CurrentIndex is left as it is, but CurrentQuestion returns null because State is no
        // longer Questioning.
        EditableAnswer = LivePartialTranscript = string.Empty;
    }

    private void Advance(string? answer)
    {
        if (State != GuidedOnboardingState.Questioning)
            return;
        Commit(answer);
        // With eight questions, Next at index 7 commits and then completes instead of moving on.
        if (CurrentIndex + 1 < Questions.Length)
            MoveTo(CurrentIndex + 1);
        else
        {
            State = GuidedOnboardingState.Completed;
            EditableAnswer = LivePartialTranscript = string.Empty;
        }
    }

    /// <summary>
    /// Blank text is stored as null and kept text is trimmed, so committed answers never hold
    /// surrounding whitespace.
    /// </summary>
    private void Commit(string? answer) => _answers[CurrentIndex] = string.IsNullOrWhiteSpace(answer) ? null : answer.Trim();

    // Returning to a question shows the answer committed for it, so it can be edited again.
    private void MoveTo(int index)
    {
        CurrentIndex = index;
        EditableAnswer = _answers[index] ?? string.Empty;
        LivePartialTranscript = string.Empty;
    }
}
