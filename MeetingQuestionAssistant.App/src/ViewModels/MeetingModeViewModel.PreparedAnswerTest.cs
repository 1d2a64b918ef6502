/*
 * Matches the question in the test field against the selected profile's prepared answers once and
 * writes a readable summary to PreparedTestResult. Each run also puts a diagnostic event at the
 * top of ApplicationDiagnostics, trims that list to 100 entries and logs the outcome.
 * DefaultIfEmpty supplies placeholder text for blank match fields.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed partial class MeetingModeViewModel : ObservableObject
{
    public async Task RunPreparedAnswerTestAsync()
    {
        // A blank or whitespace-only question stops here, before any provider setup or matching.
        if (string.IsNullOrWhiteSpace(PreparedTestQuestion))
        {
            PreparedTestResult = "Enter a question to test.";
            return;
        }

        ConfigureOpenAiProviders();
        // This text stays visible while the match below is awaited.
        PreparedTestResult = "Analyzing meaning-based match…";
        // A new matching service is built for each run. With no profile selected, an empty id is
        // passed. The remaining inputs are fixed to an empty string, nulls,
        // QuestionContextHint.Unknown, the Test purpose and a default final argument.
        var match = await new PreparedAnswerMatchingService(_dataStore, _preparedAnswerSemanticMatcher)
            .MatchAsync(
                SelectedProfile?.Id ?? string.Empty,
                PreparedTestQuestion,
                "",
                null,
                QuestionContextHint.Unknown,
                null,
                MeaningBasedPreparedAnswerMatchingEnabled,
                PreparedAnswerMatchPurpose.Test,
                PreparedAnswerSemanticCancellationSource.None,
                default);

        // Lexical and NormalizedAlternate both show as alternate phrasing. Any other method value
        // falls back to the no-match label.
        var method = match.MatchMethod switch
        {
            PreparedAnswerMatchMethod.ExactNormalizedQuestion => "Exact match",
            PreparedAnswerMatchMethod.NormalizedAlternate => "Alternate phrasing match",
            PreparedAnswerMatchMethod.Lexical => "Alternate phrasing match",
            PreparedAnswerMatchMethod.MeaningBased => "Meaning-based match",
            _ => "No confident match"
        };
        // Scores are printed to two places, so 0.8734 shows as "0.87". Only a match includes the
        // exact answer. A non-match fills blank fields with placeholders, and the rejection gate
        // falls back to the reason code.
        PreparedTestResult = match.IsMatch
            ? $"{method}\nProvider assessment: {match.ProviderAssessment}\nMatched: {match.CanonicalQuestion}\nMatched phrasing: {match.MatchedPhrase}\nConfidence: {match.Confidence:F2}\nRunner-up confidence: {match.RunnerUpConfidence:F2}; margin: {match.RunnerUpMargin:F2}\nFinal decision: {match.FinalDecision}\nMethod: {match.MatchMethod}\n\nExact answer:\n{match.ExactAnswer}"
            : $"No confident match\nProvider assessment: {match.ProviderAssessment.DefaultIfEmpty("Not available")}\nMatched canonical question: {match.ProviderMatchedCanonicalQuestion.DefaultIfEmpty("None")}\nConfidence: {match.Confidence:F2}\nRunner-up confidence: {match.RunnerUpConfidence:F2}; margin: {match.RunnerUpMargin:F2}\nFinal decision: {match.FinalDecision.DefaultIfEmpty("No confident match")}\nRejected because: {match.RejectionGate.DefaultIfEmpty(match.ReasonCode)}\nReason: {match.SafeReason}";
        // Inserting at index 0 keeps the newest event first. A null timeout prints as "Timeout s".
        ApplicationDiagnostics.Insert(
            0,
            new ApplicationDiagnosticEvent(
                DateTimeOffset.UtcNow,
                "Prepared Q&A",
                match.IsMatch ? "Information" : "Warning",
                "Semantic matching",
                match.IsMatch ? "Prepared match selected." : "Prepared match fell through.",
                $"Timeout {match.ConfiguredSemanticTimeout?.TotalSeconds:F1}s; elapsed {match.TotalDurationMs:F0}ms; model {match.SemanticModel.DefaultIfEmpty("n/a")}; shortlist {match.ShortlistSize}; attempt {match.SemanticRequestAttempt}; cancellation {match.CancellationSource}; provider started {match.ProviderRequestStarted}; completed {match.ProviderRequestCompleted}; fallback {match.ReasonCode}."));
        // Removes from the end, which holds the oldest events, until no more than 100 remain.
        while (ApplicationDiagnostics.Count > 100)
        {
            ApplicationDiagnostics.RemoveAt(ApplicationDiagnostics.Count - 1);
        }
        _logger.LogInformation(
            "Prepared Q&A test {Method} confidence {Confidence} shortlist {Shortlist} semantic {Semantic}",
            match.MatchMethod,
            match.Confidence,
            match.ShortlistSize,
            match.SemanticCallUsed);
    }
}

internal static class MeetingModeDefaultExtensions
{
    /// <summary>
    /// Null, empty and whitespace-only values all return the fallback, so "  " becomes the fallback
    /// text.
    /// </summary>
    public static string DefaultIfEmpty(this string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
