/*
 * Checks that InterviewProfileReadinessEvaluator calls a profile or a draft ready only when both
 * the company and the role are non-blank, and that it explains in Detail what is still missing.
 */
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class InterviewProfileReadinessEvaluatorTests
{
    /// <summary>
    /// A whitespace-only value counts as missing, just like an empty one.
    /// </summary>
    [Theory]
    [InlineData("Contoso", "Engineer", true, "Company and role are set.")]
    [InlineData(" ", "Engineer", false, "Add the company.")]
    [InlineData("Contoso", "", false, "Add the role.")]
    [InlineData("", " ", false, "Add the company and the role.")]
    public void A_profile_and_a_draft_need_a_company_and_a_role(string company, string role, bool ready, string detail)
    {
        var evaluator = new InterviewProfileReadinessEvaluator();
        var profile = evaluator.Evaluate(new MeetingProfile("p1", "Name", "", true, company, role, "", "", "", "Standard", true));
        var draft = evaluator.Evaluate(new InterviewProfileDraft("p1", company, role, "", "", "", "", "Standard"));

        Assert.Equal((ready, ready ? "Ready" : "Incomplete", detail), (profile.IsReady, profile.State, profile.Detail));
        // A saved profile and a draft with the same company and role give equal readiness results.
        Assert.Equal(profile, draft);
    }

    [Fact]
    public void No_selected_profile_is_not_ready()
    {
        // The cast picks the MeetingProfile overload for a null argument.
        var readiness = new InterviewProfileReadinessEvaluator().Evaluate((MeetingProfile?)null);

        Assert.False(readiness.IsReady);
        Assert.NotEqual("Ready", readiness.State);
    }
}
