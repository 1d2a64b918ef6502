/*
 * Produces a PreparedAnswerMatchResult on each path shown: turned off, no matcher, empty
 * shortlist, timeout, cancellation, provider error, rejection or acceptance. Results are built
 * step by step with 'with', so fields set earlier (local scores, timeout, shortlist size, model
 * name, attempt flags) carry into every later outcome. MatchAsync stamps the total duration last.
 */
using System.Diagnostics;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Services;

/// <summary>
/// Finds the prepared answer for a question: local matching first; when that finds nothing and
/// meaning-based matching is on, a shortlist goes to the semantic matcher under a timeout. Its
/// choice is accepted only for an offered id with an equivalent intent and enough confidence.
/// </summary>
public sealed class PreparedAnswerMatchingService(IMeetingDataStore dataStore, IPreparedAnswerSemanticMatcher? semanticMatcher, TimeSpan? semanticTimeout = null)
{
    /// <summary>
    /// Upper bound on candidates sent to the semantic matcher; fewer are sent when fewer answers
    /// are enabled.
    /// </summary>
    private const int ShortlistLimit = 5;
    /// <summary>
    /// Provider confidence must reach this; exactly 0.7 passes because the gate uses a strict
    /// less-than.
    /// </summary>
    private const double MinimumSemanticConfidence = 0.7;

    public async Task<PreparedAnswerMatchResult> MatchAsync(
        string meetingProfileId,
        string actionableQuestion,
        string originalQuestion,
        IReadOnlyList<string>? requestedSubtopics,
        QuestionContextHint contextHint,
        IReadOnlyList<ConversationTurn>? recentRemoteContext,
        bool meaningBasedMatchingEnabled,
        PreparedAnswerMatchPurpose purpose,
        PreparedAnswerSemanticCancellationSource cancellationSource,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        // The local search uses only the actionable question; the original wording is kept for the
        // semantic request.
        var local = await dataStore.SearchSavedAnswerAsync(meetingProfileId, actionableQuestion, null, cancellationToken);
        // On a local miss, the seed result still carries the local best and runner-up scores,
        // which stay the reported confidence unless the provider answers.
        var result = local.IsMatch
            ? new PreparedAnswerMatchResult
            {
                IsMatch = true, MatchMethod = local.MatchMethod, PreparedAnswerId = local.PreparedAnswerId,
                CanonicalQuestion = local.CanonicalQuestion, MatchedPhrase = local.MatchedPhrase, ExactAnswer = local.ExactAnswer,
                Confidence = local.Confidence, RunnerUpConfidence = local.RunnerUpConfidence,
                FinalDecision = "Accepted local match", ReasonCode = "local-match",
                SafeReason = "The question matches a prepared question or one of its phrasings."
            }
            : await MatchByMeaningAsync(
                new PreparedAnswerMatchResult { Confidence = local.Confidence, RunnerUpConfidence = local.RunnerUpConfidence, FinalDecision = "No confident match" },
                meetingProfileId, actionableQuestion, originalQuestion, requestedSubtopics, contextHint, recentRemoteContext,
                meaningBasedMatchingEnabled, purpose, cancellationSource, cancellationToken);
        // The duration covers the local search plus any semantic attempt, measured from one start
        // timestamp.
        return result with { TotalDurationMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds };
    }

    private async Task<PreparedAnswerMatchResult> MatchByMeaningAsync(
        PreparedAnswerMatchResult noMatch,
        string meetingProfileId,
        string actionableQuestion,
        string originalQuestion,
        IReadOnlyList<string>? requestedSubtopics,
        QuestionContextHint contextHint,
        IReadOnlyList<ConversationTurn>? recentRemoteContext,
        bool meaningBasedMatchingEnabled,
        PreparedAnswerMatchPurpose purpose,
        PreparedAnswerSemanticCancellationSource cancellationSource,
        CancellationToken cancellationToken)
    {
        // Both early exits happen before the shortlist query, so no provider diagnostics are set
        // on them.
        if (!meaningBasedMatchingEnabled)
            return noMatch with { ReasonCode = "meaning-based-off", SafeReason = "No local match, and meaning-based matching is turned off." };
        if (semanticMatcher is null)
            return noMatch with { ReasonCode = "no-semantic-matcher", SafeReason = "No local match, and no meaning-based matcher is available." };

        // A test may wait longer than a live question, where a late answer is no use.
        var timeout = semanticTimeout ?? TimeSpan.FromSeconds(purpose == PreparedAnswerMatchPurpose.Test ? 10 : 3);
        var terms = PreparedAnswerMatcher.Terms(actionableQuestion);
        // Each answer ranks by its best Dice score over the canonical question and all variations;
        // variations scoring 0.4 and a canonical question scoring 0.6 rank the answer at 0.6.
        var shortlist = (await dataStore.ListPreparedAnswersAsync(meetingProfileId, false, cancellationToken))
            .Where(answer => answer.IsEnabled)
            // Ordered by the local lexical score only to pick the shortlist; the provider decides on meaning.
            .OrderByDescending(answer => answer.Variations.Select(x => x.VariationText).Append(answer.CanonicalQuestion)
                .Max(phrase => PreparedAnswerMatcher.Dice(terms, PreparedAnswerMatcher.Terms(phrase))))
            .Take(ShortlistLimit)
            .ToArray();
        // The model name is known only when the matcher also implements the diagnostics interface;
        // otherwise it stays empty.
        var attempt = noMatch with
        {
            ConfiguredSemanticTimeout = timeout,
            ShortlistSize = shortlist.Length,
            SemanticModel = semanticMatcher is IPreparedAnswerSemanticMatcherDiagnostics diagnostics ? diagnostics.ModelName : string.Empty
        };
        // Reached when the profile has no prepared answers or all are disabled; the provider is
        // never called.
        if (shortlist.Length == 0)
            return attempt with { ReasonCode = "no-prepared-answers", SafeReason = "There are no enabled prepared answers to compare." };

        var request = new PreparedAnswerSemanticRequest(
            actionableQuestion,
            originalQuestion,
            requestedSubtopics ?? [],
            contextHint,
            shortlist.Select(x => new PreparedAnswerShortlistItem(x.Id, x.CanonicalQuestion, x.Variations.Select(v => v.VariationText).ToArray(), x.Scope.ToString())).ToArray(),
            recentRemoteContext ?? []);
        // Set before the call, so timeout, cancellation and error results all report that the
        // provider was contacted.
        attempt = attempt with { SemanticRequestAttempt = 1, ProviderRequestStarted = true };
        PreparedAnswerSemanticDecision decision;
        // The linked source fires on caller cancellation or on the timeout; disposing it at scope
        // end releases its timer.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            // WaitAsync bounds the call even when the matcher ignores its token.
            decision = await semanticMatcher.MatchAsync(request, timeoutSource.Token).WaitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
        {
            // The caller's token assigns the blame: if it was cancelled, the caller-supplied
            // source wins (Caller when None was passed); otherwise the timeout fired. Example: a 3
            // s timeout reports "took longer than 3.0 s".
            return cancellationToken.IsCancellationRequested
                ? attempt with
                {
                    CancellationSource = cancellationSource == PreparedAnswerSemanticCancellationSource.None ? PreparedAnswerSemanticCancellationSource.Caller : cancellationSource,
                    ReasonCode = "semantic-cancelled", SafeReason = "The meaning-based check was cancelled."
                }
                : attempt with
                {
                    CancellationSource = PreparedAnswerSemanticCancellationSource.Timeout,
                    ReasonCode = "semantic-timeout", SafeReason = $"The meaning-based check took longer than {timeout.TotalSeconds:F1} s."
                };
        }
        catch (Exception)
        {
            // Any other failure, including a cancellation the linked source did not raise, becomes
            // a no-match with reason semantic-error.
            return attempt with { ReasonCode = "semantic-error", SafeReason = "The meaning-based check failed." };
        }

        // The provider's scores replace the local ones whether or not it reports a match; a blank
        // provider reason code becomes provider-no-match.
        var completed = attempt with
        {
            ProviderRequestCompleted = true,
            ProviderAssessment = decision.IntentEquivalence.ToString(),
            ProviderMatchedCanonicalQuestion = decision.MatchedCanonicalQuestion,
            Confidence = decision.Confidence,
            RunnerUpConfidence = decision.RunnerUpConfidence,
            ReasonCode = string.IsNullOrWhiteSpace(decision.ReasonCode) ? "provider-no-match" : decision.ReasonCode,
            SafeReason = decision.SafeReason
        };
        // A provider no-match returns with an empty RejectionGate, since no gate turned anything
        // down.
        if (!decision.IsMatch)
            return completed;
        // The id comparison is ordinal, so an id differing only in case counts as not offered.
        var chosen = shortlist.FirstOrDefault(x => string.Equals(x.Id, decision.MatchedPreparedAnswerId, StringComparison.Ordinal));
        // Gates are checked in order and only the first failure is reported; an unknown id hides a
        // low confidence, for example.
        var (gate, code) = chosen is null ? ("The matched id was not offered", "id-not-offered")
            : decision.IntentEquivalence != PreparedAnswerIntentEquivalence.Equivalent ? ("The intent is not equivalent", "intent-not-equivalent")
            : decision.Confidence < MinimumSemanticConfidence ? ($"Confidence below {MinimumSemanticConfidence:F2}", "low-confidence")
            : (string.Empty, string.Empty);
        if (chosen is null || gate.Length > 0)
            return completed with { RejectionGate = gate, ReasonCode = code };
        // MatchedPhrase falls back to the canonical question when the provider names no variation.
        return completed with
        {
            IsMatch = true,
            MatchMethod = PreparedAnswerMatchMethod.MeaningBased,
            PreparedAnswerId = chosen.Id,
            CanonicalQuestion = chosen.CanonicalQuestion,
            MatchedPhrase = string.IsNullOrWhiteSpace(decision.MatchedVariation) ? chosen.CanonicalQuestion : decision.MatchedVariation,
            ExactAnswer = chosen.ExactAnswer,
            FinalDecision = "Accepted meaning-based match"
        };
    }
}
