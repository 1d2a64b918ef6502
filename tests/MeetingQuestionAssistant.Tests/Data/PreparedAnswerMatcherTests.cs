/*
 * Checks how PreparedAnswerMatcher.FindBestMatch picks a saved answer for a spoken question. It
 * tries an exact question match first, ignoring case, spacing and end punctuation. Then it tries
 * an alternate phrasing, then word overlap. Blank questions, and questions that overlap an entry
 * only on filler words, get no match. Each test runs a fresh matcher over the shared Entries
 * array, and the last test shows that the options argument sets only the acceptance threshold, not
 * the score.
 */
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Data;

public sealed class PreparedAnswerMatcherTests
{
    /// <summary>
    /// a3 lists "Why us?" as an alternate phrasing and a4 has it as its own question, so the "why
    /// us" case proves an exact question outranks an alternate that comes earlier in the array.
    /// </summary>
    private static readonly SavedQuestionEntry[] Entries =
    [
        new("a1", "Why do you want to work here?", "Culture.", ["What draws you to this company?"]),
        new("a2", "What is your greatest weakness?", "Impatience.", []),
        new("a3", "How do you handle conflict with a coworker?", "Talk early.", ["Why us?"]),
        new("a4", "Why us?", "Mission.", [])
    ];

    [Theory]
    [InlineData("  why do YOU want to work here ", "a1", PreparedAnswerMatchMethod.ExactNormalizedQuestion, "Why do you want to work here?")]
    [InlineData("What draws you to this company", "a1", PreparedAnswerMatchMethod.NormalizedAlternate, "What draws you to this company?")]
    // An exact question beats an earlier entry's alternate phrasing.
    [InlineData("why us", "a4", PreparedAnswerMatchMethod.ExactNormalizedQuestion, "Why us?")]
    [InlineData("How do you handle conflict on a team?", "a3", PreparedAnswerMatchMethod.Lexical, "How do you handle conflict with a coworker?")]
    public void Finds_exact_then_alternate_then_lexical_matches(string question, string id, PreparedAnswerMatchMethod method, string phrase)
    {
        // Null options leaves the matcher on its default threshold, which the 0.75 lexical case
        // must clear.
        var result = new PreparedAnswerMatcher().FindBestMatch(question, Entries, null);

        // The expected answer is looked up from Entries by id, so it follows any edit to the
        // array; all five result fields are compared as one tuple.
        Assert.Equal((true, id, method, phrase, Entries.Single(x => x.Id == id).AnswerText),
            (result.IsMatch, result.PreparedAnswerId, result.MatchMethod, result.MatchedPhrase, result.ExactAnswer));
        // Exact and alternate matches report confidence 1, while "conflict on a team" against
        // "conflict with a coworker" is expected to score exactly 0.75.
        Assert.Equal(method == PreparedAnswerMatchMethod.Lexical ? 0.75 : 1, result.Confidence);
    }

    [Theory]
    [InlineData("What is your greatest strength?")]
    [InlineData("  ")]
    public void Rejects_blank_questions_and_ones_that_share_only_filler_words(string question)
    {
        // "What is your greatest strength?" shares several words with a2 yet must stay unmatched,
        // and whitespace-only input takes the same path.
        var result = new PreparedAnswerMatcher().FindBestMatch(question, Entries, null);

        // A rejected search reports ExactAnswer as an empty string rather than null.
        Assert.Equal((false, PreparedAnswerMatchMethod.None, ""), (result.IsMatch, result.MatchMethod, result.ExactAnswer));
        Assert.True(result.Confidence < 0.6);
    }

    [Fact]
    public void The_lexical_threshold_comes_from_the_options_and_the_runner_up_is_reported()
    {
        const string question = "How do you handle conflict with your manager?";

        var lenient = new PreparedAnswerMatcher().FindBestMatch(question, Entries, null);
        // A 0.95 threshold sits above the lexical score for a3, so the same best candidate is
        // found but refused.
        var strict = new PreparedAnswerMatcher().FindBestMatch(question, Entries, new SavedAnswerSearchOptions(0.95));

        Assert.True(lenient.IsMatch);
        Assert.False(strict.IsMatch);
        // Equal confidence in both runs shows the threshold only decides IsMatch and never changes
        // the score.
        Assert.Equal(lenient.Confidence, strict.Confidence);
        Assert.True(lenient.RunnerUpConfidence < lenient.Confidence);
    }
}
