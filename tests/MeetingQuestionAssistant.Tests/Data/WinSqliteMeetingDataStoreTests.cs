/*
 * Exercises WinSqliteMeetingDataStore against a real SQLite file in a new temporary folder for
 * each test. It covers profiles, personal context notes, prepared answers with their variations,
 * saved-answer search, and meeting history. xUnit builds the class once per test, then awaits
 * InitializeAsync before the test and DisposeAsync after it; DisposeAsync deletes the whole
 * folder. Rows the store writes but offers no reader for are counted through Count, which opens
 * the same file through P/Invoke into the system libsqlite3 library. The assertions pin store
 * rules such as trimming of text, ArgumentException for invalid input, scope rules and deletes
 * that reach dependent rows.
 */
using System.Runtime.InteropServices;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Infrastructure.WinSqlite;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Data;

public sealed class WinSqliteMeetingDataStoreTests : IAsyncLifetime
{
    /// <summary>
    /// A Guid-named subfolder keeps every test instance on its own database file. Nothing in this
    /// class creates the folder before InitializeAsync runs.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mqa_{Guid.NewGuid():N}", "store.db");
    private readonly WinSqliteMeetingDataStore _store;

    /// <summary>
    /// The constructor only builds the store; schema setup waits for InitializeAsync, which xUnit
    /// awaits before each test.
    /// </summary>
    public WinSqliteMeetingDataStoreTests() => _store = new(_path);

    public Task InitializeAsync() => _store.InitializeAsync();

    public Task DisposeAsync()
    {
        // A recursive delete removes the database together with any other files left in the
        // folder.
        Directory.Delete(Path.GetDirectoryName(_path)!, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only id, company and the active flag vary. The store builds the profile name as "Company —
    /// Role" from these values, as the overwrite test shows.
    /// </summary>
    private static MeetingProfileUpsert Profile(string id, string company = "Acme", bool active = true)
        => new(id, company, "Engineer", "Build things", "cv.pdf", "Resume file", "Concise", true, "", active);

    /// <summary>
    /// A null id lets the store assign one. Scope and profile id are passed separately so tests can
    /// supply mismatched pairs and hit validation.
    /// </summary>
    private static PersonalContextUpsert Note(string title, PersonalContextScope scope, string? profileId, string content = "Led the data team", bool active = true)
        => new(null, profileId, "Experience", title, content, ["lead"], "manual", "", active, scope);

    /// <summary>
    /// The answer is saved with a null id and enabled, and the trailing strings become its
    /// variations.
    /// </summary>
    private static PreparedAnswerUpsert Answer(string question, PreparedAnswerScope scope, string? profileId, params string[] variations)
        => new(null, scope, profileId, question, "Because I like it.", "Motivation", ["why"], true, variations);

    [Fact]
    public async Task Reinitialize_keeps_data_and_moves_the_obsolete_default_profile_rows_to_reusable()
    {
        await _store.UpsertMeetingProfileAsync(Profile("p1"));
        // "profile_default_interview" is the id the store treats as obsolete when it initializes;
        // it gets one answer and one note attached.
        await _store.UpsertMeetingProfileAsync(Profile("profile_default_interview"));
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.InterviewProfile, "profile_default_interview"));
        await _store.UpsertPersonalContextEntryAsync(Note("Old", PersonalContextScope.InterviewProfile, "profile_default_interview"));

        // A second initialization on an already populated file is where the obsolete rows are
        // moved, while p1 must survive.
        await _store.InitializeAsync();

        Assert.Equal(["p1"], (await _store.ListProfilesAsync()).Select(x => x.Id));
        var answer = Assert.Single(await _store.ListPreparedAnswersAsync(null));
        // The migrated answer loses its profile id as well as changing scope.
        Assert.Equal((PreparedAnswerScope.Reusable, (string?)null), (answer.Scope, answer.MeetingProfileId));
        Assert.Equal(PersonalContextScope.Reusable, Assert.Single(await _store.ListPersonalContextEntriesAsync(null)).Scope);
    }

    [Fact]
    public async Task Profiles_are_overwritten_on_upsert_and_inactive_ones_are_not_listed()
    {
        await _store.UpsertMeetingProfileAsync(Profile("p1"));
        // Saving with the same id overwrites the row instead of adding one, and " Detailed " is
        // stored trimmed.
        await _store.UpsertMeetingProfileAsync(Profile("p1", company: "Globex") with { AnswerLengthPreference = " Detailed " });
        await _store.UpsertMeetingProfileAsync(Profile("p2", active: false));

        var profile = Assert.Single(await _store.ListProfilesAsync());
        // Name and DisplayName are both rebuilt from the new company with an em dash between
        // company and role.
        Assert.Equal(("Globex", "Detailed", "Globex \u2014 Engineer", "Globex \u2014 Engineer"),
            (profile.Company, profile.AnswerLengthPreference, profile.Name, profile.DisplayName));
        // A whitespace-only company is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.UpsertMeetingProfileAsync(Profile("p3", company: " ")));
    }

    [Fact]
    public async Task Deleting_a_profile_removes_its_answers_and_notes_but_keeps_reusable_rows()
    {
        await _store.UpsertMeetingProfileAsync(Profile("p1"));
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.InterviewProfile, "p1", "Why this company?"));
        // A reusable answer may repeat a profile answer's question because the two are in
        // different scopes.
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.Reusable, null));
        await _store.UpsertPersonalContextEntryAsync(Note("Mine", PersonalContextScope.InterviewProfile, "p1"));
        await _store.UpsertPersonalContextEntryAsync(Note("Shared", PersonalContextScope.Reusable, null));

        await _store.DeleteInterviewProfileAsync("p1");

        Assert.Empty(await _store.ListProfilesAsync());
        // Variations live in their own table. A count of zero shows the profile answer's variation
        // went with it, since the reusable answer had none.
        Assert.Equal(0, Count("SELECT COUNT(*) FROM prepared_answer_variations"));
        // Listing by the deleted profile id still returns the reusable answer.
        Assert.Equal(PreparedAnswerScope.Reusable, Assert.Single(await _store.ListPreparedAnswersAsync("p1", true)).Scope);
        Assert.Equal("Shared", Assert.Single(await _store.ListPersonalContextEntriesAsync("p1")).Title);
        // A blank profile id is rejected rather than treated as "no rows".
        await Assert.ThrowsAsync<ArgumentException>(() => _store.DeleteInterviewProfileAsync(" "));
    }

    [Fact]
    public async Task Personal_context_lists_reusable_and_the_requested_profile_only_and_validates_scope()
    {
        await _store.UpsertMeetingProfileAsync(Profile("p1"));
        await _store.UpsertMeetingProfileAsync(Profile("p2", company: "Globex"));
        await _store.UpsertPersonalContextEntryAsync(Note("Shared", PersonalContextScope.Reusable, null));
        // "One" is inactive but still appears in the listing below, so the active flag does not
        // filter this list.
        await _store.UpsertPersonalContextEntryAsync(Note("One", PersonalContextScope.InterviewProfile, "p1", active: false));
        await _store.UpsertPersonalContextEntryAsync(Note("Two", PersonalContextScope.InterviewProfile, "p2"));

        var forP1 = await _store.ListPersonalContextEntriesAsync("p1");
        Assert.Equal(["One", "Shared"], forP1.Select(x => x.Title));
        // ScopeDisplayName is the owning profile's display name for profile notes and "Reusable"
        // for shared ones.
        Assert.Equal(["Acme \u2014 Engineer", "Reusable"], forP1.Select(x => x.ScopeDisplayName));
        // With a null profile only reusable notes are returned.
        Assert.Equal(["Shared"], (await _store.ListPersonalContextEntriesAsync(null)).Select(x => x.Title));
        // For notes a reusable scope with a profile id is an error, whereas a prepared answer in
        // the same situation is accepted with its profile dropped.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.UpsertPersonalContextEntryAsync(Note("x", PersonalContextScope.Reusable, "p1")));
        // Profile scope needs a non-blank profile id.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.UpsertPersonalContextEntryAsync(Note("x", PersonalContextScope.InterviewProfile, " ")));
    }

    [Fact]
    public async Task Updating_a_note_keeps_its_creation_time_and_delete_removes_it()
    {
        // A fixed id makes the second upsert update the same row.
        await _store.UpsertPersonalContextEntryAsync(Note("Shared", PersonalContextScope.Reusable, null) with { Id = "ctx_1" });
        var created = (await _store.GetPersonalContextEntryAsync("ctx_1"))!;
        // The delay gives the clock room so the update time can move past the creation time.
        await Task.Delay(20);
        await _store.UpsertPersonalContextEntryAsync(Note(" Renamed ", PersonalContextScope.Reusable, null) with { Id = "ctx_1" });

        var updated = (await _store.GetPersonalContextEntryAsync("ctx_1"))!;
        // The title is stored trimmed and CreatedAtUtc keeps its first value.
        Assert.Equal(("Renamed", created.CreatedAtUtc), (updated.Title, updated.CreatedAtUtc));
        Assert.True(updated.UpdatedAtUtc > created.UpdatedAtUtc);
        await _store.DeletePersonalContextEntryAsync("ctx_1");
        Assert.Null(await _store.GetPersonalContextEntryAsync("ctx_1"));
    }

    [Fact]
    public async Task Retrieval_through_the_store_uses_the_requested_profile()
    {
        await _store.UpsertMeetingProfileAsync(Profile("p1"));
        await _store.UpsertPersonalContextEntryAsync(Note("Data team", PersonalContextScope.InterviewProfile, "p1"));

        // The note belongs only to p1 and no reusable notes exist, so p2 gets no matches.
        var result = await _store.RetrievePersonalContextAsync(new("p1", "How did you lead your team?"));

        Assert.Equal("Data team", Assert.Single(result.Matches).Entry.Title);
        Assert.Empty((await _store.RetrievePersonalContextAsync(new("p2", "How did you lead your team?"))).Matches);
    }

    [Fact]
    public async Task Prepared_answers_keep_variations_replace_them_on_save_and_delete_with_them()
    {
        await _store.UpsertMeetingProfileAsync(Profile("p1"));
        // The reusable answer is given p1, yet it is stored without a profile, and its " Why this
        // company? " variation is stored trimmed.
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.Reusable, "p1", " Why this company? ", "What draws you here?"));
        var saved = Assert.Single(await _store.ListPreparedAnswersAsync("p1"));
        Assert.Null(saved.MeetingProfileId);
        // Order() is applied because the stored order of variations is not part of the contract
        // checked here.
        Assert.Equal(["What draws you here?", "Why this company?"], saved.Variations.Select(x => x.VariationText).Order());

        // Saving with the existing Id replaces the whole variation set; the two old variations do
        // not remain.
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.Reusable, null, "Why join?") with { Id = saved.Id });
        Assert.Equal(["Why join?"], Assert.Single(await _store.ListPreparedAnswersAsync(null)).Variations.Select(x => x.VariationText));

        await _store.DeletePreparedAnswerAsync(saved.Id);
        // After deletion even the listing called with true comes back empty.
        Assert.Empty(await _store.ListPreparedAnswersAsync(null, true));
    }

    [Theory]
    [InlineData("why US", new string[0])]
    [InlineData("Why join?", new[] { "why join" })]
    [InlineData("Why join?", new[] { " " })]
    public async Task Prepared_answer_duplicates_and_blank_variations_are_rejected(string question, string[] variations)
    {
        // Each case first saves "Why us?" as reusable. The cases are: a question differing only in
        // case and punctuation, a variation equal to its own question once normalized, and a blank
        // variation.
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.Reusable, null));

        await Assert.ThrowsAsync<ArgumentException>(() => _store.UpsertPreparedAnswerAsync(Answer(question, PreparedAnswerScope.Reusable, null, variations)));
    }

    [Fact]
    public async Task The_same_question_may_exist_once_per_scope_and_a_profile_scope_needs_a_profile()
    {
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.Reusable, null));
        // p1 is never saved as a profile here, yet the profile-scoped answer is accepted.
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.InterviewProfile, "p1"));

        // Listing for p1 returns both the reusable answer and p1's own copy.
        Assert.Equal(2, (await _store.ListPreparedAnswersAsync("p1")).Count);
        // A profile-scoped answer with no profile id is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.UpsertPreparedAnswerAsync(Answer("Other?", PreparedAnswerScope.InterviewProfile, null)));
        // A reusable answer is stored without its caller's profile, so it is a duplicate all the same.
        await Assert.ThrowsAsync<ArgumentException>(() => _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.Reusable, "p1")));
    }

    [Fact]
    public async Task Search_matches_enabled_answers_of_the_profile_and_reusable_ones_only()
    {
        await _store.UpsertPreparedAnswerAsync(Answer("Why us?", PreparedAnswerScope.InterviewProfile, "p1", "Why this company?"));
        // The reusable answer is saved disabled so the last search can prove disabled answers
        // never match.
        await _store.UpsertPreparedAnswerAsync(Answer("Biggest weakness?", PreparedAnswerScope.Reusable, null) with { IsEnabled = false });

        // The lower-case query matches the variation after normalization, and CanonicalQuestion
        // reports the answer's main question rather than the variation that matched.
        var hit = await _store.SearchSavedAnswerAsync("p1", "why THIS company");
        Assert.Equal((true, PreparedAnswerMatchMethod.NormalizedAlternate, "Why us?"), (hit.IsMatch, hit.MatchMethod, hit.CanonicalQuestion));
        // p2 cannot reach an answer scoped to p1.
        Assert.False((await _store.SearchSavedAnswerAsync("p2", "Why us?")).IsMatch);
        // Even an exact question does not match a disabled answer.
        Assert.False((await _store.SearchSavedAnswerAsync("p1", "Biggest weakness?")).IsMatch);
    }

    /// <summary>
    /// Every session is for p1 in mode "Live"; only the id and start time vary.
    /// </summary>
    private static MeetingHistorySession Session(string id, DateTimeOffset started)
        => new(id, "p1", "Acme \u2014 Engineer", "Acme", "Engineer", started, null, "Live", null, 0, "Acme \u2014 Engineer", false);

    /// <summary>
    /// Every item belongs to session s1, with match confidence 0.5, 120.5 ms to the first speakable
    /// sentence and subtopic "culture".
    /// </summary>
    private static MeetingHistoryItem Item(string id, int sequence, string answer, string question = "Why us?")
        => new(id, "s1", sequence, DateTimeOffset.UtcNow, question, question, "Standalone", null, ["culture"], answer, "AI", 0.5, false, false, 120.5, []);

    [Fact]
    public async Task History_session_is_created_once_items_update_only_answer_fields_and_finalize_closes_it()
    {
        var started = DateTimeOffset.UtcNow;
        await _store.CreateMeetingHistorySessionAsync(Session("s1", started));
        // A second create with the same id is ignored, so the session keeps mode "Live".
        await _store.CreateMeetingHistorySessionAsync(Session("s1", started) with { Mode = "Manual" });
        // q2 is saved before q1 so the read-back proves items are ordered by sequence and not by
        // insertion.
        await _store.UpsertMeetingHistoryItemAsync(Item("q2", 2, "Second"));
        await _store.UpsertMeetingHistoryItemAsync(Item("q1", 1, "Draft"));
        // The update changes the question, the answer and the completed flag, but only the answer
        // fields are kept; the original question stays "Why us?".
        await _store.UpsertMeetingHistoryItemAsync(Item("q1", 1, "Final", question: "Changed?") with { IsCompleted = true });
        await _store.FinalizeMeetingHistorySessionAsync("s1", started.AddMinutes(5), "End Session", 2, true);

        var detail = (await _store.GetMeetingHistorySessionAsync("s1"))!;
        Assert.Equal(("Live", (string?)"End Session", 2, true, (DateTimeOffset?)started.AddMinutes(5)),
            (detail.Session.Mode, detail.Session.EndReason, detail.Session.QuestionCount, detail.Session.IsInterrupted, detail.Session.EndedAtUtc));
        // Items come back sorted by Sequence: q1 with 1, then q2 with 2.
        Assert.Equal(["q1", "q2"], detail.Items.Select(x => x.Id));
        var first = detail.Items[0];
        Assert.Equal(("Why us?", "Final", true, (double?)0.5, (double?)120.5, "culture"),
            (first.OriginalQuestionText, first.AnswerText, first.IsCompleted, first.PreparedMatchConfidence, first.TimeToFirstSpeakableSentenceMs, first.RequestedSubtopics.Single()));
        // An unknown session id yields null rather than an exception.
        Assert.Null(await _store.GetMeetingHistorySessionAsync("missing"));
    }

    [Fact]
    public async Task History_lists_newest_first_and_deletes_one_or_all_with_their_items()
    {
        var now = DateTimeOffset.UtcNow;
        // Start times are shuffled (-1 h, now, -2 h) so the listing must sort by start time,
        // newest first: s2, s1, s3.
        await _store.CreateMeetingHistorySessionAsync(Session("s1", now.AddHours(-1)));
        await _store.CreateMeetingHistorySessionAsync(Session("s2", now));
        await _store.CreateMeetingHistorySessionAsync(Session("s3", now.AddHours(-2)));
        await _store.UpsertMeetingHistoryItemAsync(Item("q1", 1, "A"));
        Assert.Equal(["s2", "s1", "s3"], (await _store.ListMeetingHistorySessionsAsync()).Select(x => x.Id));

        await _store.DeleteMeetingHistorySessionAsync("s1");
        // The only item belonged to s1 and is removed with it.
        Assert.Equal(0, Count("SELECT COUNT(*) FROM meeting_history_items"));
        Assert.Equal(["s2", "s3"], (await _store.ListMeetingHistorySessionsAsync()).Select(x => x.Id));

        await _store.DeleteAllMeetingHistoryAsync();
        Assert.Empty(await _store.ListMeetingHistorySessionsAsync());
    }

    [Fact]
    public async Task Deleting_history_also_clears_the_start_records_and_transcript_sessions()
    {
        var started = DateTimeOffset.UtcNow;
        // A start record with the id live_1 is written; none of the other values are asserted.
        await _store.CreateMeetingHistoryRecordAsync(new("live_1", "p1", "Interview", started, "Live", "Standard", "Local", true, "on", "on", "on", "fast", true, 1.5, "on", 4, 4));
        await _store.StartTranscriptSessionAsync(new("live_1", "p1", "Interview", started, "Live:Azure", "system_loopback", true));
        await _store.StartTranscriptSessionAsync(new("live_2", "p1", "Interview", started, "Live:Azure", "system_loopback", true));
        // One start record plus two transcript sessions gives 3.
        Assert.Equal(3, Count("SELECT (SELECT COUNT(*) FROM meeting_history_records) + (SELECT COUNT(*) FROM transcript_sessions)"));

        // Deleting "live_1" removes the start record and the transcript session with that id,
        // leaving only live_2: 3 - 2 = 1.
        await _store.DeleteMeetingHistorySessionAsync("live_1");
        Assert.Equal(1, Count("SELECT (SELECT COUNT(*) FROM meeting_history_records) + (SELECT COUNT(*) FROM transcript_sessions)"));
        await _store.DeleteAllMeetingHistoryAsync();

        Assert.Equal(0, Count("SELECT (SELECT COUNT(*) FROM meeting_history_records) + (SELECT COUNT(*) FROM transcript_sessions)"));
    }

    // Reads the file directly for tables the store writes but never reads back.
    private int Count(string sql)
    {
        // Flag 1 is SQLITE_OPEN_READONLY, so the check cannot change the database; 0 is SQLITE_OK.
        Assert.Equal(0, sqlite3_open_v2(_path, out var db, 1, 0));
        try
        {
            // Length -1 reads the SQL up to its terminator, and a zero tail means the unparsed
            // remainder is not wanted.
            Assert.Equal(0, sqlite3_prepare_v2(db, sql, -1, out var statement, 0));
            // One step is enough because every query passed in is a single aggregate row.
            sqlite3_step(statement);
            var count = sqlite3_column_int(statement, 0);
            // The statement is finalized before the finally block closes the connection.
            sqlite3_finalize(statement);
            return count;
        }
        finally { sqlite3_close(db); }
    }

    /// <summary>
    /// These bindings name the Linux shared library libsqlite3.so.0. LPUTF8Str passes the path and
    /// SQL as UTF-8, and nint carries the native handles.
    /// </summary>
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint db, int flags, nint vfs);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_prepare_v2(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int length, out nint statement, nint tail);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_step(nint statement);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_column_int(nint statement, int index);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_finalize(nint statement);
    [DllImport("libsqlite3.so.0")] private static extern int sqlite3_close(nint db);
}
