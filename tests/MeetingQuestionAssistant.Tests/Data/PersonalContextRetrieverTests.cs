using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Data;

public sealed class PersonalContextRetrieverTests
{
    /// <summary>
    /// The title fills both the first field and the title field, so titles alone identify entries
    /// in the assertions.
    /// </summary>
    private static PersonalContextEntry Entry(string title, string content, PersonalContextScope scope, string? profileId = null, bool active = true)
        => new(title, profileId, "Experience", title, content, [], "manual", "", active, null, null, scope, "");

    /// <summary>
    /// For profile p1: two reusable entries, one active own-profile entry, one inactive own-profile
    /// entry, and two entries of other profiles (p2, p3).
    /// </summary>
    private static readonly PersonalContextEntry[] Entries =
    [
        Entry("Migration", "Led the database migration team", PersonalContextScope.Reusable),
        Entry("Mentoring", "Mentored two junior engineers", PersonalContextScope.Reusable),
        Entry("Acme team", "Led the payments team at Acme", PersonalContextScope.InterviewProfile, "p1"),
        Entry("Old lead", "Led a team long ago", PersonalContextScope.InterviewProfile, "p1", active: false),
        Entry("Globex team", "Led the Globex team", PersonalContextScope.InterviewProfile, "p2"),
        Entry("Globex draft", "Led nothing", PersonalContextScope.InterviewProfile, "p3")
    ];

    [Fact]
    public void Scores_only_active_reusable_and_own_profile_entries_and_counts_the_rest()
    {
        // Eligible entries are 2 reusable + 1 active p1 = 3, hence "2 of 3". The inactive p1 entry
        // counts nowhere. The Reason lists "led, team" although the question says "team" first.
        var result = new PersonalContextRetriever().Retrieve(new("p1", "Tell me about a team you led."), Entries);

        Assert.Equal(["Acme team", "Migration"], result.Matches.Select(x => x.Entry.Title));
        Assert.Equal((2, 1, 2), (result.EligibleReusableCount, result.EligibleActiveProfileCount, result.ExcludedOtherProfileCount));
        Assert.Equal(1.0, result.Matches[0].Score);
        Assert.Equal("Shares: led, team", result.Matches[0].Reason);
        Assert.Equal("Retrieved 2 of 3 eligible personal-context entries.", result.Summary);
    }

    /// <summary>
    /// A threshold of 0.7 leaves only the Acme entry. At 0.3 more entries pass, but a maximum of 1
    /// keeps only the highest-scored one.
    /// </summary>
    [Theory]
    [InlineData(0.7, 5, "Acme team")]
    [InlineData(0.3, 1, "Acme team")]
    public void Applies_the_threshold_then_the_maximum_in_score_order(double minimumScore, int maxResults, string titles)
    {
        var result = new PersonalContextRetriever().Retrieve(new("p1", "Led the payments team", minimumScore, maxResults), Entries);

        Assert.Equal(titles, string.Join('|', result.Matches.Select(x => x.Entry.Title)));
    }

    /// <summary>
    /// With an empty profile id, no profile entry is eligible. "What is it?" has only filler words,
    /// so it matches nothing even with one own-profile entry eligible.
    /// </summary>
    [Theory]
    [InlineData("", "Why teams?", 0, 1)]
    [InlineData("p1", "What is it?", 1, 0)]
    public void Without_a_profile_only_reusable_entries_are_eligible_and_filler_questions_retrieve_nothing(string profileId, string question, int ownProfile, int matches)
    {
        var result = new PersonalContextRetriever().Retrieve(new(profileId, question), Entries);

        Assert.Equal((2, ownProfile, matches), (result.EligibleReusableCount, result.EligibleActiveProfileCount, result.Matches.Count));
    }
}
