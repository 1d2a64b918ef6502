/*
 * Groups the store's operations by record family: profiles, prepared answers, personal context and
 * meeting history. Each family has list, upsert and delete calls, and history also has create and
 * finalize steps for a session. Every call is asynchronous and takes an optional cancellation
 * token. The session engine hands this store to prepared-answer matching and calls
 * RetrievePersonalContextAsync while building an answer request.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Abstractions;

/// <summary>
/// The local persistence point for interview profiles, prepared answers, personal context and
/// interview history.
/// </summary>
public interface IMeetingDataStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MeetingProfile>> ListProfilesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// MeetingProfileUpsert carries no name of its own; its Name is derived from the trimmed
    /// company and role.
    /// </summary>
    Task UpsertMeetingProfileAsync(MeetingProfileUpsert profile, CancellationToken cancellationToken = default);
    Task DeleteInterviewProfileAsync(string meetingProfileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// SavedAnswerSearchOptions holds the lexical score threshold, 0.6 when it is constructed
    /// without arguments.
    /// </summary>
    Task<SavedAnswerLookupResult> SearchSavedAnswerAsync(string meetingProfileId, string questionText, SavedAnswerSearchOptions? options = null, CancellationToken cancellationToken = default);
    // A null profile id lists only the Reusable rows.
    Task<IReadOnlyList<PreparedAnswer>> ListPreparedAnswersAsync(string? meetingProfileId, bool includeAllProfiles = false, CancellationToken cancellationToken = default);
    Task UpsertPreparedAnswerAsync(PreparedAnswerUpsert entry, CancellationToken cancellationToken = default);
    Task DeletePreparedAnswerAsync(string id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PersonalContextEntry>> ListPersonalContextEntriesAsync(string? meetingProfileId, CancellationToken cancellationToken = default);
    Task<PersonalContextEntry?> GetPersonalContextEntryAsync(string id, CancellationToken cancellationToken = default);
    Task UpsertPersonalContextEntryAsync(PersonalContextUpsert entry, CancellationToken cancellationToken = default);
    Task DeletePersonalContextEntryAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The engine sends only a profile id and the question text, so the request's default score
    /// floor and result cap apply.
    /// </summary>
    Task<PersonalContextRetrievalResult> RetrievePersonalContextAsync(PersonalContextRetrievalRequest request, CancellationToken cancellationToken = default);

    Task CreateMeetingHistorySessionAsync(MeetingHistorySession session, CancellationToken cancellationToken = default);
    Task UpsertMeetingHistoryItemAsync(MeetingHistoryItem item, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writes the end time, end reason, question count and interrupted flag onto the session with
    /// this id.
    /// </summary>
    Task FinalizeMeetingHistorySessionAsync(string sessionId, DateTimeOffset endedAtUtc, string endReason, int questionCount, bool interrupted, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MeetingHistorySession>> ListMeetingHistorySessionsAsync(CancellationToken cancellationToken = default);
    Task<MeetingHistorySessionDetail?> GetMeetingHistorySessionAsync(string sessionId, CancellationToken cancellationToken = default);
    Task DeleteMeetingHistorySessionAsync(string sessionId, CancellationToken cancellationToken = default);
    Task DeleteAllMeetingHistoryAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Store what a session started with: its configuration settings, and separately its transcript
    /// source and audio source.
    /// </summary>
    Task CreateMeetingHistoryRecordAsync(MeetingHistoryStartRequest request, CancellationToken cancellationToken = default);
    Task StartTranscriptSessionAsync(TranscriptSessionRecord session, CancellationToken cancellationToken = default);
}
