/*
 * Judges a stored profile or a draft ready only when its company and role are both non-blank,
 * through one shared private check.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Services;

/// <summary>A profile needs a company and a role; the job description and resume are optional.</summary>
public sealed class InterviewProfileReadinessEvaluator
{
    /// <summary>
    /// A null profile gets its own "Not selected" state, which is not Ready.
    /// </summary>
    public InterviewProfileReadiness Evaluate(MeetingProfile? profile)
        => profile is null
            ? new("Not selected", "Select or create an interview profile.")
            : Evaluate(profile.Company, profile.Role);

    public InterviewProfileReadiness Evaluate(InterviewProfileDraft draft) => Evaluate(draft.Company, draft.Role);

    /// <summary>
    /// Whitespace counts as missing: a set company with a role of spaces gives (false, true) and
    /// "Add the role."
    /// </summary>
    private static InterviewProfileReadiness Evaluate(string company, string role)
        => (string.IsNullOrWhiteSpace(company), string.IsNullOrWhiteSpace(role)) switch
        {
            (true, true) => new("Incomplete", "Add the company and the role."),
            (true, false) => new("Incomplete", "Add the company."),
            (false, true) => new("Incomplete", "Add the role."),
            _ => new("Ready", "Company and role are set.")
        };
}
