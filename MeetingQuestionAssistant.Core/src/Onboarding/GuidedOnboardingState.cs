/*
 * Guided onboarding lifecycle: not started, questioning, then completed or cancelled.
 */
namespace MeetingQuestionAssistant.Core.Models;

public enum GuidedOnboardingState
{
    NotStarted,
    Questioning,
    Completed,
    Cancelled
}
