/*
 * Turns pasted or imported text, or guided onboarding answers, into review candidates through the
 * extraction provider, then lets the caller approve or reject each one. Neither extract method
 * writes anything; both pass the provider's output through ToResult, which marks every candidate
 * Unapproved and stamps it with its source kind, scope and profile. Only ApproveAsync touches the
 * store: it lists the target profile's entries and writes one new entry unless one with the same
 * normalized content is already there. A candidate therefore has to be extracted before it can be
 * approved.
 */
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Services;

/// <summary>
/// Turns resume, job-description and onboarding text into review candidates, and writes a
/// candidate to the personal-context library only when it is approved.
/// </summary>
public sealed class ContextImportService(IMeetingDataStore dataStore, IContextCandidateExtractionProvider extractionProvider)
{
    public async Task<ContextImportResult> ExtractCandidatesAsync(ContextImportRequest request, CancellationToken cancellationToken = default)
    {
        // Blank text fails before the provider is called, so empty input never reaches the
        // provider.
        if (string.IsNullOrWhiteSpace(request.SourceText))
            return ContextImportResult.Failure("Paste or import some text before extracting context.");
        var result = await extractionProvider.ExtractAsync(request, cancellationToken);
        // Reusable candidates carry no profile id even when the request names one.
        var profileId = request.Scope == PersonalContextScope.Reusable ? null : request.MeetingProfileId;
        return ToResult(result, request.SourceKind.ToString(), request.SourceDescription, request.Scope, profileId);
    }

    public async Task<ContextImportResult> ExtractGuidedOnboardingCandidatesAsync(GuidedOnboardingExtractionRequest request, CancellationToken cancellationToken = default)
    {
        // Guided onboarding is an extra interface the provider may lack; without it the caller
        // gets a failure result, not an exception.
        if (extractionProvider is not IGuidedOnboardingCandidateExtractionProvider guided)
            return ContextImportResult.Failure("The context extraction provider does not support guided onboarding.");
        // This also fails on an empty Answers list, because All is true when there are no
        // elements.
        if (request.Answers.All(answer => string.IsNullOrWhiteSpace(answer.Answer)))
            return ContextImportResult.Failure("No onboarding answers were captured, so there is nothing to extract.");
        var result = await guided.ExtractGuidedOnboardingAsync(request, cancellationToken);
        // Onboarding answers describe the person rather than one interview, so they are reusable.
        return ToResult(result, "GuidedOnboarding", request.SourceDescription, PersonalContextScope.Reusable, null);
    }

    /// <summary>
    /// Writes an unapproved candidate in its own scope: reusable ones with no profile, profile ones
    /// under the given profile (or the one they were extracted for). Content already in the library
    /// for that profile is not written again.
    /// </summary>
    public async Task<ContextImportApprovalResult> ApproveAsync(CandidatePersonalContextEntry candidate, string? meetingProfileId, CancellationToken cancellationToken = default)
    {
        // Only Unapproved candidates go further; an approved or rejected one comes back unchanged,
        // with both flags false.
        if (candidate.ReviewState != CandidateReviewState.Unapproved)
            return new(candidate, false, false);
        // A non-blank profile id from the caller wins; a blank one falls back to the id set at
        // extraction time.
        var profileId = candidate.Scope == PersonalContextScope.Reusable ? null
            : string.IsNullOrWhiteSpace(meetingProfileId) ? candidate.MeetingProfileId : meetingProfileId;
        var approved = candidate with { ReviewState = CandidateReviewState.Approved, MeetingProfileId = profileId };
        // Both sides go through PreparedAnswerMatcher.Normalize, so "Led a team." and "led a
        // team" count as the same content, and the approved copy returns with written false and
        // duplicate true.
        var content = PreparedAnswerMatcher.Normalize(candidate.Content);
        var existing = await dataStore.ListPersonalContextEntriesAsync(profileId, cancellationToken);
        if (existing.Any(entry => PreparedAnswerMatcher.Normalize(entry.Content) == content))
            return new(approved, false, true);
        await dataStore.UpsertPersonalContextEntryAsync(new PersonalContextUpsert(
            null, profileId, candidate.Category, candidate.Title, candidate.Content, candidate.Tags,
            candidate.SourceKind, candidate.SourceDescription, true, candidate.Scope), cancellationToken);
        return new(approved, true, false);
    }

    /// <summary>
    /// Rejecting only changes the returned copy; nothing is written to the store.
    /// </summary>
    public CandidatePersonalContextEntry Reject(CandidatePersonalContextEntry candidate)
        => candidate with { ReviewState = CandidateReviewState.Rejected };

    /// <summary>
    /// A failed provider result becomes a failure carrying the provider's error message; on success
    /// each provider candidate keeps its category, title, content, tags and confidence.
    /// </summary>
    private static ContextImportResult ToResult(ContextExtractionProviderResult result, string sourceKind, string sourceDescription, PersonalContextScope scope, string? profileId)
        => result.IsSuccess
            ? new(true, string.Empty, result.Candidates
                .Select(x => new CandidatePersonalContextEntry(x.Category, x.Title, x.Content, x.Tags, sourceKind, sourceDescription, scope, profileId, x.Confidence, CandidateReviewState.Unapproved))
                .ToArray())
            : ContextImportResult.Failure(result.ErrorMessage);
}
