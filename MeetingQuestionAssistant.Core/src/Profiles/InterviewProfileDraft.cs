namespace MeetingQuestionAssistant.Core.Models;

/// <summary>The guided-creation draft; nothing is stored until the last step creates the profile.</summary>
public sealed record InterviewProfileDraft(
    string Id,
    string Company,
    string Role,
    string JobDescription,
    string SubmittedResumeFileName,
    string SubmittedResumeSourceDescription,
    string SubmittedResumeText,
    string AnswerLengthPreference);

/// <summary>The guided-creation steps in order; ChooseSource is the state before creation starts.</summary>
public enum InterviewProfileStep
{
    ChooseSource,
    CompanyRole,
    Resume,
    JobDescription,
    Analysis,
    Review,
    AnswerLength,
    Complete
}

/// <summary>State is "Ready" exactly when the profile can be used for a session.</summary>
public sealed record InterviewProfileReadiness(string State, string Detail)
{
    public bool IsReady => State == "Ready";
}
