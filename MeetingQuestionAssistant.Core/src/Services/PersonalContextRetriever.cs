using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Services;

/// <summary>
/// Picks the personal-context entries that may ground an answer: active entries of the Reusable
/// scope and of the requested profile only, scored by how many of the question's terms they cover.
/// </summary>
public sealed class PersonalContextRetriever
{
    public PersonalContextRetrievalResult Retrieve(PersonalContextRetrievalRequest request, IReadOnlyList<PersonalContextEntry> entries)
    {
        var active = entries.Where(x => x.IsActive).ToList();
        var reusable = active.Where(x => x.Scope == PersonalContextScope.Reusable).ToList();
        var profileScoped = active.Where(x => x.Scope == PersonalContextScope.InterviewProfile).ToList();
        var ownProfile = string.IsNullOrWhiteSpace(request.MeetingProfileId)
            ? []
            : profileScoped.Where(x => x.MeetingProfileId == request.MeetingProfileId).ToList();
        var terms = PreparedAnswerMatcher.Terms(request.QuestionText);

        var matches = reusable.Concat(ownProfile)
            .Select(entry => Score(entry, terms))
            .Where(match => match.Score > 0 && match.Score >= request.MinimumScore)
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Entry.Title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, request.MaxResults))
            .ToList();
        var eligible = reusable.Count + ownProfile.Count;
        var summary = terms.Count == 0
            ? "The question has no searchable terms; nothing was retrieved."
            : $"Retrieved {matches.Count} of {eligible} eligible personal-context entries.";
        return new(summary, request.MinimumScore, request.MaxResults, reusable.Count, ownProfile.Count,
            profileScoped.Count - ownProfile.Count, matches);
    }

    // The score is the share of the question's terms found anywhere in the entry.
    private static PersonalContextMatch Score(PersonalContextEntry entry, IReadOnlySet<string> questionTerms)
    {
        var entryTerms = PreparedAnswerMatcher.Terms($"{entry.Title} {entry.Category} {string.Join(' ', entry.Tags)} {entry.Content}");
        var hits = questionTerms.Where(entryTerms.Contains).Order(StringComparer.Ordinal).ToList();
        var score = questionTerms.Count == 0 ? 0 : (double)hits.Count / questionTerms.Count;
        return new(entry, score, hits.Count == 0 ? "No shared terms" : $"Shares: {string.Join(", ", hits)}");
    }
}
