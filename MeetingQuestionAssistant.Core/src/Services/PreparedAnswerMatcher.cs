using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Services;

/// <summary>
/// Local, non-AI matching of a heard question against prepared answers: the exact normalized
/// question first, then a normalized alternate phrasing, then lexical overlap over a threshold.
/// </summary>
public sealed class PreparedAnswerMatcher
{
    // Filler words carry no intent; "why", "how", "when", "where" and "who" are kept because they
    // change what is asked.
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "and", "or", "but", "so", "of", "to", "in", "on", "at", "for", "with", "about", "from", "by", "as",
        "is", "are", "was", "were", "be", "been", "am", "do", "does", "did", "have", "has", "had", "can", "could", "would",
        "will", "should", "you", "your", "yours", "yourself", "me", "my", "i", "we", "our", "us", "it", "its", "this",
        "that", "these", "those", "what", "whats", "which", "tell", "please", "some", "any", "give", "share"
    };

    public SavedAnswerLookupResult FindBestMatch(string questionText, IReadOnlyList<SavedQuestionEntry> entries, SavedAnswerSearchOptions? options)
    {
        var question = Normalize(questionText);
        if (question.Length == 0)
            return NoMatch(0, 0);
        foreach (var entry in entries)
            if (Normalize(entry.QuestionText) == question)
                return Match(entry, PreparedAnswerMatchMethod.ExactNormalizedQuestion, entry.QuestionText, 1, 0);
        foreach (var entry in entries)
            if (entry.Alternatives.FirstOrDefault(x => Normalize(x) == question) is { } alternate)
                return Match(entry, PreparedAnswerMatchMethod.NormalizedAlternate, alternate, 1, 0);

        var terms = Terms(questionText);
        var ranked = entries
            .Select(entry => ((IEnumerable<string>)[entry.QuestionText, .. entry.Alternatives])
                .Select(phrase => (Entry: entry, Phrase: phrase, Score: Dice(terms, Terms(phrase))))
                .MaxBy(x => x.Score))
            .OrderByDescending(x => x.Score)
            .ToList();
        var best = ranked.FirstOrDefault();
        var runnerUp = ranked.Count > 1 ? ranked[1].Score : 0;
        return best.Entry is not null && best.Score >= (options ?? new()).MinimumLexicalScore
            ? Match(best.Entry, PreparedAnswerMatchMethod.Lexical, best.Phrase, best.Score, runnerUp)
            : NoMatch(best.Score, runnerUp);
    }

    /// <summary>Trims, drops punctuation, collapses whitespace and lower-cases, as the store does before its duplicate check.</summary>
    public static string Normalize(string text)
        => string.Join(' ', string.Concat(text.Where(c => !char.IsPunctuation(c)))
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>Distinct content words of a text, with a plain plural "s" removed so "teams" meets "team".</summary>
    public static IReadOnlySet<string> Terms(string text)
        => Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !StopWords.Contains(word))
            .Select(word => word.Length > 3 && word.EndsWith('s') && !word.EndsWith("ss") ? word[..^1] : word)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Shared content words over all content words of both sides (the Dice coefficient).</summary>
    internal static double Dice(IReadOnlySet<string> left, IReadOnlySet<string> right)
        => left.Count + right.Count == 0 ? 0 : 2.0 * left.Count(right.Contains) / (left.Count + right.Count);

    private static SavedAnswerLookupResult Match(SavedQuestionEntry entry, PreparedAnswerMatchMethod method, string phrase, double confidence, double runnerUp)
        => new(true, method, entry.Id, entry.QuestionText, phrase, entry.AnswerText, confidence, runnerUp);

    private static SavedAnswerLookupResult NoMatch(double bestScore, double runnerUp)
        => new(false, PreparedAnswerMatchMethod.None, string.Empty, string.Empty, string.Empty, string.Empty, bestScore, runnerUp);
}
