/*
 * Stores meeting profiles, prepared answers and their question variations, personal context
 * entries and meeting history in a local SQLite file, calling the winsqlite3 native library
 * directly through the nested connection and statement wrappers. Each public call opens its own
 * connection from the stored path, does its work synchronously and disposes the connection before
 * returning a completed task; only profile deletion runs its work on the thread pool.
 * InitializeAsync has to run first, because it creates the tables, adds columns and runs the
 * one-way migrations that introduce the scope column and the prepared_answer_variations table that
 * later queries rely on. Writes that touch several rows or tables run inside BEGIN IMMEDIATE and
 * COMMIT, and a failure rolls back and rethrows the first error. Rows read here are handed to
 * PreparedAnswerMatcher and PersonalContextRetriever for answer matching and context retrieval.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;

namespace MeetingQuestionAssistant.Infrastructure.WinSqlite;

/// <summary>
/// Implements IMeetingDataStore with no connection kept between calls, so the only state an
/// instance holds is the database path and the two helper objects.
/// </summary>
public sealed class WinSqliteMeetingDataStore : IMeetingDataStore
{
    /// <summary>
    /// File path handed to sqlite3_open_v2 on every call; the file is created on first open if it
    /// does not exist.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Scores the candidate rows that SearchSavedAnswerAsync loads against the spoken question.
    /// </summary>
    private readonly PreparedAnswerMatcher _preparedAnswerMatcher = new();
    /// <summary>
    /// Receives every personal context row from ListAllPersonalContextEntriesAsync and does the
    /// selection for RetrievePersonalContextAsync.
    /// </summary>
    private readonly PersonalContextRetriever _personalContextRetriever = new();

    /// <summary>
    /// Only stores the path; nothing touches the disk until InitializeAsync or another method opens
    /// a connection.
    /// </summary>
    public WinSqliteMeetingDataStore(string databasePath) => _databasePath = databasePath;

    /// <summary>
    /// Creates or upgrades the schema in place. Each step is written to be safe to repeat: CREATE
    /// ... IF NOT EXISTS, column checks before ALTER TABLE, and migrations that return early once
    /// their target column exists. This lets the method run on every start against both new and
    /// existing files.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The directory part is null or empty when the path is a bare file name, and in that case
        // nothing is created and SQLite resolves the name itself.
        var directory = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // One connection carries all the schema steps. meeting_profiles is created first because
        // the other tables declare foreign keys that point at it.
        using var connection = WinSqliteConnection.Open(_databasePath);
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS meeting_profiles (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                description TEXT NOT NULL DEFAULT '',
                is_active INTEGER NOT NULL DEFAULT 1
            )
            """);
        AddColumnIfMissing(connection, "meeting_profiles", "company", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "meeting_profiles", "role", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "meeting_profiles", "job_description", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "meeting_profiles", "submitted_resume_file_name", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "meeting_profiles", "submitted_resume_source_description", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(connection, "meeting_profiles", "answer_length_preference", "TEXT NOT NULL DEFAULT 'Standard'");
        AddColumnIfMissing(connection, "meeting_profiles", "is_guided_profile", "INTEGER NOT NULL DEFAULT 0");
        // On a new file this creates saved_questions without scope or timestamp columns.
        // MigratePreparedAnswers then immediately rebuilds it into the current shape, so that
        // migration runs once on new and old databases alike.
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS saved_questions (
                id TEXT PRIMARY KEY,
                meeting_profile_id TEXT NOT NULL,
                question_text TEXT NOT NULL,
                answer_text TEXT NOT NULL,
                category TEXT NOT NULL DEFAULT '',
                tags TEXT NOT NULL DEFAULT '[]',
                alternatives TEXT NOT NULL DEFAULT '[]',
                enabled INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY(meeting_profile_id) REFERENCES meeting_profiles(id)
            )
            """);
        // Besides adding scope, this migration is the only place that creates
        // prepared_answer_variations. Search, listing, upsert and profile deletion all depend on
        // that table existing.
        MigratePreparedAnswers(connection);
        // Like saved_questions, this older shape has no scope column and a NOT NULL profile id,
        // and MigratePersonalContextScope converts it on the next step.
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS personal_context_entries (
                id TEXT PRIMARY KEY,
                meeting_profile_id TEXT NOT NULL,
                category TEXT NOT NULL,
                title TEXT NOT NULL,
                content TEXT NOT NULL,
                tags TEXT NOT NULL DEFAULT '[]',
                source_kind TEXT NOT NULL DEFAULT '',
                source_description TEXT NOT NULL DEFAULT '',
                is_active INTEGER NOT NULL DEFAULT 1,
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL,
                FOREIGN KEY(meeting_profile_id) REFERENCES meeting_profiles(id)
            )
            """);
        // Must follow the CREATE above. The check for the scope column is what keeps a second
        // start from rebuilding the table again.
        MigratePersonalContextScope(connection);
        // Session rows hold a copy of the profile's name, company and role, so history still reads
        // correctly after the profile itself is edited or deleted.
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS meeting_history_sessions (
                id TEXT PRIMARY KEY, interview_profile_id TEXT NOT NULL, profile_name TEXT NOT NULL,
                company TEXT NOT NULL, role TEXT NOT NULL, started_at_utc TEXT NOT NULL,
                ended_at_utc TEXT, mode TEXT NOT NULL, end_reason TEXT, question_count INTEGER NOT NULL DEFAULT 0,
                display_title TEXT, is_interrupted INTEGER NOT NULL DEFAULT 0
            )
            """);
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS meeting_history_items (
                id TEXT PRIMARY KEY, session_id TEXT NOT NULL, sequence_number INTEGER NOT NULL,
                accepted_at_utc TEXT NOT NULL, original_question_text TEXT NOT NULL,
                actionable_question_text TEXT NOT NULL, classification TEXT NOT NULL,
                linked_previous_question_id TEXT, requested_subtopics TEXT NOT NULL DEFAULT '[]',
                answer_text TEXT NOT NULL DEFAULT '', answer_source TEXT NOT NULL DEFAULT 'None',
                prepared_match_confidence REAL, is_completed INTEGER NOT NULL DEFAULT 0,
                is_interrupted INTEGER NOT NULL DEFAULT 0, ttfss_ms REAL,
                personal_context_titles TEXT NOT NULL DEFAULT '[]',
                FOREIGN KEY(session_id) REFERENCES meeting_history_sessions(id)
            )
            """);
        // Supports the newest-first ordering used by ListMeetingHistorySessionsAsync.
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_history_sessions_started ON meeting_history_sessions(started_at_utc DESC)");
        // With this index, two items in one session with the same sequence_number but different
        // ids cannot coexist. The second insert fails with a constraint error, and Step turns that
        // into an InvalidOperationException.
        connection.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_history_item_session_sequence ON meeting_history_items(session_id, sequence_number)");
        // A live start's configuration and its transcript session, keyed by the live session id.
        connection.Execute("CREATE TABLE IF NOT EXISTS meeting_history_records (session_id TEXT PRIMARY KEY, interview_profile_id TEXT, started_at_utc TEXT NOT NULL, settings TEXT NOT NULL)");
        // Keyed by session id alone, so there is at most one transcript row per live session.
        connection.Execute("CREATE TABLE IF NOT EXISTS transcript_sessions (session_id TEXT PRIMARY KEY, interview_profile_id TEXT, session_type TEXT NOT NULL, started_at_utc TEXT NOT NULL, source TEXT NOT NULL, audio_source TEXT NOT NULL, uses_continuous_vad INTEGER NOT NULL)");
        // Runs on every start in its own transaction. After it has moved the rows once, its
        // updates and delete match nothing.
        MigrateObsoleteDefaultProfile(connection);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns only active profiles, sorted by name with SQLite's default binary collation, so
    /// uppercase names sort before lowercase ones.
    /// </summary>
    public Task<IReadOnlyList<MeetingProfile>> ListProfilesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // The column order here fixes the ordinal positions read below, and it must match the
        // MeetingProfile constructor order.
        using var statement = connection.Prepare("""
            SELECT id, name, description, is_active, company, role, job_description,
                   submitted_resume_file_name, submitted_resume_source_description,
                   answer_length_preference, is_guided_profile
            FROM meeting_profiles
            WHERE is_active = 1
            ORDER BY name
            """);
        var profiles = new List<MeetingProfile>();
        // Step returns Row once per result and Done at the end; any other SQLite code throws from
        // inside Step.
        while (statement.Step() == WinSqliteStepResult.Row)
        {
            // Integer flags are stored as 0 or 1 by Bind, so any nonzero value reads back as true.
            profiles.Add(new MeetingProfile(
                statement.ColumnText(0),
                statement.ColumnText(1),
                statement.ColumnText(2),
                statement.ColumnInt(3) != 0,
                statement.ColumnText(4),
                statement.ColumnText(5),
                statement.ColumnText(6),
                statement.ColumnText(7),
                statement.ColumnText(8),
                statement.ColumnText(9),
                statement.ColumnInt(10) != 0));
        }
        // The list is built on the calling thread, and the task is already complete when returned.
        return Task.FromResult<IReadOnlyList<MeetingProfile>>(profiles);
    }

    /// <summary>
    /// Inserts the profile, or overwrites every column of an existing row with the same id. An id
    /// that is already taken therefore replaces that profile wholesale.
    /// </summary>
    public Task UpsertMeetingProfileAsync(
        MeetingProfileUpsert profile,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Whitespace-only id, company or role is rejected before any connection opens. The other
        // text fields are only trimmed.
        if (string.IsNullOrWhiteSpace(profile.Id) || string.IsNullOrWhiteSpace(profile.Company) || string.IsNullOrWhiteSpace(profile.Role))
            throw new ArgumentException("Profile identity, company, and role are required.", nameof(profile));

        using var connection = WinSqliteConnection.Open(_databasePath);
        // The id is trimmed before binding, so " p1 " and "p1" address the same row. Name is the
        // only text value stored untrimmed.
        connection.Execute("""
            INSERT INTO meeting_profiles (
                id, name, description, is_active, company, role, job_description,
                submitted_resume_file_name, submitted_resume_source_description,
                answer_length_preference, is_guided_profile)
            VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
            ON CONFLICT(id) DO UPDATE SET
                name = excluded.name,
                description = excluded.description,
                is_active = excluded.is_active,
                company = excluded.company,
                role = excluded.role,
                job_description = excluded.job_description,
                submitted_resume_file_name = excluded.submitted_resume_file_name,
                submitted_resume_source_description = excluded.submitted_resume_source_description,
                answer_length_preference = excluded.answer_length_preference,
                is_guided_profile = excluded.is_guided_profile
            """,
            profile.Id.Trim(),
            profile.Name,
            profile.Description.Trim(),
            profile.IsActive,
            profile.Company.Trim(),
            profile.Role.Trim(),
            profile.JobDescription.Trim(),
            profile.SubmittedResumeFileName.Trim(),
            profile.SubmittedResumeSourceDescription.Trim(),
            profile.AnswerLengthPreference.Trim(),
            profile.IsGuidedProfile);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes a profile together with the prepared answers and personal context entries scoped to
    /// it. Reusable rows and meeting history rows are not touched.
    /// </summary>
    public Task DeleteInterviewProfileAsync(string meetingProfileId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(meetingProfileId))
            throw new ArgumentException("A profile ID is required.", nameof(meetingProfileId));

        // Argument validation throws synchronously to the caller, while the database work runs on
        // a thread-pool thread and is skipped if the token is already cancelled before it starts.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var connection = WinSqliteConnection.Open(_databasePath);
            // BEGIN IMMEDIATE takes the write lock up front, so the four deletes below either all
            // commit or all roll back together.
            connection.Execute("BEGIN IMMEDIATE");
            try
            {
                // Variations go first because they are found through the saved_questions ids.
                // Deleting the questions first would leave nothing for this subquery to match.
                connection.Execute("""
                    DELETE FROM prepared_answer_variations
                    WHERE prepared_answer_id IN (
                        SELECT id FROM saved_questions
                        WHERE scope = 'InterviewProfile' AND meeting_profile_id = ?)
                    """, meetingProfileId);
                // Only profile-scoped rows are removed. Rows with scope 'Reusable' carry a NULL
                // profile id and would not match anyway.
                connection.Execute(
                    "DELETE FROM saved_questions WHERE scope = 'InterviewProfile' AND meeting_profile_id = ?",
                    meetingProfileId);
                connection.Execute(
                    "DELETE FROM personal_context_entries WHERE scope = 'InterviewProfile' AND meeting_profile_id = ?",
                    meetingProfileId);
                connection.Execute(
                    "DELETE FROM meeting_profiles WHERE id = ?",
                    meetingProfileId);
                // The profile row is deleted last, after every row that references it.
                connection.Execute("COMMIT");
            }
            catch
            {
                // A failing ROLLBACK is swallowed so that the exception from the failed statement
                // is the one that reaches the caller.
                try { connection.Execute("ROLLBACK"); }
                catch { /* Preserve the source error. */ }
                throw;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the candidate list for one profile (its own rows plus every reusable row, enabled
    /// ones only) and lets PreparedAnswerMatcher choose the best match.
    /// </summary>
    public Task<SavedAnswerLookupResult> SearchSavedAnswerAsync(
        string meetingProfileId,
        string questionText,
        SavedAnswerSearchOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null profile id binds SQL NULL, and meeting_profile_id = NULL is never true, so in
        // that case only reusable rows are searched.
        using var connection = WinSqliteConnection.Open(_databasePath); using var statement = connection.Prepare(@"SELECT id, question_text, answer_text, alternatives
FROM saved_questions
WHERE enabled = 1 AND (scope = 'Reusable' OR (scope = 'InterviewProfile' AND meeting_profile_id = ?))", meetingProfileId);
        var entries = new List<SavedQuestionEntry>();
        // For each row, variations come from prepared_answer_variations. Only when a row has none
        // does the legacy alternatives JSON column serve as the alternatives. The variation query
        // runs on the same connection while this statement is still stepping, which SQLite allows.
        while (statement.Step() == WinSqliteStepResult.Row) { var id=statement.ColumnText(0); var question=statement.ColumnText(1); var answer=statement.ColumnText(2); var rowAlternatives=ListPreparedAnswerVariations(connection,id).Select(x=>x.VariationText).ToList(); if(rowAlternatives.Count==0) rowAlternatives.AddRange(DeserializeStringArray(statement.ColumnText(3))); entries.Add(new SavedQuestionEntry(id,question,answer,rowAlternatives)); }
        // Matching runs entirely in memory over the rows loaded above.
        return Task.FromResult(_preparedAnswerMatcher.FindBestMatch(questionText,entries,options));
    }

    /// <summary>
    /// With includeAllProfiles every row in the table is returned and meetingProfileId is ignored;
    /// otherwise the result is reusable rows plus those of the given profile. A scope text that
    /// does not parse falls back to InterviewProfile, unparsable timestamps become
    /// DateTimeOffset.MinValue, and each row's variations are loaded with one extra query.
    /// </summary>
    public Task<IReadOnlyList<PreparedAnswer>> ListPreparedAnswersAsync(string? meetingProfileId, bool includeAllProfiles=false, CancellationToken cancellationToken=default)
    { cancellationToken.ThrowIfCancellationRequested(); using var connection=WinSqliteConnection.Open(_databasePath); var sql=includeAllProfiles?"SELECT id, scope, meeting_profile_id, question_text, answer_text, category, tags, enabled, created_at_utc, updated_at_utc FROM saved_questions ORDER BY updated_at_utc DESC":"SELECT id, scope, meeting_profile_id, question_text, answer_text, category, tags, enabled, created_at_utc, updated_at_utc FROM saved_questions WHERE scope='Reusable' OR (scope='InterviewProfile' AND meeting_profile_id=?) ORDER BY updated_at_utc DESC"; using var statement=includeAllProfiles? connection.Prepare(sql):connection.Prepare(sql,meetingProfileId); var answers=new List<PreparedAnswer>(); while(statement.Step()==WinSqliteStepResult.Row){var id=statement.ColumnText(0);answers.Add(new PreparedAnswer(id,Enum.TryParse<PreparedAnswerScope>(statement.ColumnText(1),out var scope)?scope:PreparedAnswerScope.InterviewProfile,statement.ColumnTextOrNull(2),statement.ColumnText(3),statement.ColumnText(4),statement.ColumnText(5),DeserializeStringArray(statement.ColumnText(6)),statement.ColumnInt(7)!=0,ParseTimestamp(statement.ColumnText(8))??DateTimeOffset.MinValue,ParseTimestamp(statement.ColumnText(9))??DateTimeOffset.MinValue,ListPreparedAnswerVariations(connection,id)));} return Task.FromResult<IReadOnlyList<PreparedAnswer>>(answers); }

    /// <summary>
    /// Validates, assigns a generated prepared_… id when none is given, then checks for duplicates
    /// within the same scope and profile. The check compares normalized forms in C#, because the
    /// normalization cannot be done in SQL. The same profile value is bound twice so that the IS
    /// NULL branch matches reusable rows and the equality branch matches profile rows. The row's
    /// own id is excluded, so saving an answer over itself is not a duplicate.
    /// </summary>
    public Task UpsertPreparedAnswerAsync(PreparedAnswerUpsert entry, CancellationToken cancellationToken=default)
    { cancellationToken.ThrowIfCancellationRequested(); ValidatePreparedAnswer(entry); using var connection=WinSqliteConnection.Open(_databasePath); connection.Execute("BEGIN IMMEDIATE"); try{var id=string.IsNullOrWhiteSpace(entry.Id)?$"prepared_{Guid.NewGuid():N}":entry.Id.Trim();var now=DateTimeOffset.UtcNow.ToString("O");var normalized=NormalizePreparedQuestion(entry.CanonicalQuestion);var profileId=entry.Scope==PreparedAnswerScope.Reusable?null:entry.MeetingProfileId;using var dupes=connection.Prepare("SELECT id, question_text FROM saved_questions WHERE scope=? AND ((meeting_profile_id IS NULL AND ? IS NULL) OR meeting_profile_id=?) AND id<>?",entry.Scope.ToString(),profileId,profileId,id); while(dupes.Step()==WinSqliteStepResult.Row) if(NormalizePreparedQuestion(dupes.ColumnText(1))==normalized) throw new ArgumentException("A prepared answer with the same canonical question already exists in this scope.");
// Reusable rows always store a NULL profile, whatever the caller passed, and the duplicate check
// above looks for that same profile. created_at_utc is left
// out of the update list, so an existing row keeps its original creation time. The alternatives
// column is always written as '[]', because variations now live in their own table.
connection.Execute(@"INSERT INTO saved_questions (id, meeting_profile_id, question_text, answer_text, category, tags, alternatives, enabled, scope, created_at_utc, updated_at_utc) VALUES (?, ?, ?, ?, ?, ?, '[]', ?, ?, ?, ?) ON CONFLICT(id) DO UPDATE SET meeting_profile_id=excluded.meeting_profile_id, question_text=excluded.question_text, answer_text=excluded.answer_text, category=excluded.category, tags=excluded.tags, alternatives=excluded.alternatives, enabled=excluded.enabled, scope=excluded.scope, updated_at_utc=excluded.updated_at_utc",id,profileId,entry.CanonicalQuestion.Trim(),entry.ExactAnswer,entry.Category.Trim(),JsonSerializer.Serialize(entry.Tags.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).ToArray()),entry.IsEnabled,entry.Scope.ToString(),now,now);
// Variations are replaced as a set: all existing rows for the id are deleted, then each variation
// is inserted trimmed with a fresh id and the same timestamp. The duplicate check and all writes
// share the transaction opened at the start of the method.
connection.Execute("DELETE FROM prepared_answer_variations WHERE prepared_answer_id=?",id); foreach(var variation in entry.Variations) connection.Execute("INSERT INTO prepared_answer_variations (id, prepared_answer_id, variation_text, created_at_utc) VALUES (?, ?, ?, ?)",$"variation_{Guid.NewGuid():N}",id,variation.Trim(),now); connection.Execute("COMMIT"); }catch{try{connection.Execute("ROLLBACK");}catch{} throw;} return Task.CompletedTask; }

    /// <summary>
    /// Deletes the variations before their parent row inside one transaction, so a failure leaves
    /// both in place. Deleting an unknown id changes nothing and does not throw.
    /// </summary>
    public Task DeletePreparedAnswerAsync(string id,CancellationToken cancellationToken=default)
    { cancellationToken.ThrowIfCancellationRequested(); using var connection=WinSqliteConnection.Open(_databasePath); connection.Execute("BEGIN IMMEDIATE"); try{connection.Execute("DELETE FROM prepared_answer_variations WHERE prepared_answer_id=?",id);connection.Execute("DELETE FROM saved_questions WHERE id=?",id);connection.Execute("COMMIT");}catch{try{connection.Execute("ROLLBACK");}catch{} throw;} return Task.CompletedTask; }

    /// <summary>
    /// Returns reusable entries plus those scoped to the given profile, both active and inactive. A
    /// null profile id matches no profile row, so only reusable entries come back.
    /// </summary>
    public Task<IReadOnlyList<PersonalContextEntry>> ListPersonalContextEntriesAsync(
        string? meetingProfileId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // The CASE builds a display label from the joined profile: '' when no profile row matches
        // (for example a reusable entry with NULL id), the profile name when company or role is
        // blank after trimming, and otherwise company, " — " and role, so company "A" and role "B"
        // give "A — B".
        using var statement = connection.Prepare("""
            SELECT personal_context_entries.id,
                   personal_context_entries.meeting_profile_id,
                   personal_context_entries.category,
                   personal_context_entries.title,
                   personal_context_entries.content,
                   personal_context_entries.tags,
                   personal_context_entries.source_kind,
                   personal_context_entries.source_description,
                   personal_context_entries.is_active,
                   personal_context_entries.created_at_utc,
                   personal_context_entries.updated_at_utc,
                   personal_context_entries.scope,
                   CASE WHEN meeting_profiles.id IS NULL THEN ''
                        WHEN TRIM(meeting_profiles.company) = '' OR TRIM(meeting_profiles.role) = '' THEN meeting_profiles.name
                        ELSE meeting_profiles.company || ' — ' || meeting_profiles.role END
            FROM personal_context_entries
            LEFT JOIN meeting_profiles ON meeting_profiles.id = personal_context_entries.meeting_profile_id
            WHERE personal_context_entries.scope = 'Reusable'
               OR (personal_context_entries.scope = 'InterviewProfile' AND personal_context_entries.meeting_profile_id = ?)
            ORDER BY personal_context_entries.category, personal_context_entries.title
            """, meetingProfileId);
        var entries = new List<PersonalContextEntry>();
        while (statement.Step() == WinSqliteStepResult.Row)
            entries.Add(ReadPersonalContextEntry(statement));
        return Task.FromResult<IReadOnlyList<PersonalContextEntry>>(entries);
    }

    /// <summary>
    /// Looks up one entry by id with the same columns and label as the list query, so
    /// ReadPersonalContextEntry can read both.
    /// </summary>
    public Task<PersonalContextEntry?> GetPersonalContextEntryAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        using var statement = connection.Prepare("""
            SELECT personal_context_entries.id,
                   personal_context_entries.meeting_profile_id,
                   personal_context_entries.category,
                   personal_context_entries.title,
                   personal_context_entries.content,
                   personal_context_entries.tags,
                   personal_context_entries.source_kind,
                   personal_context_entries.source_description,
                   personal_context_entries.is_active,
                   personal_context_entries.created_at_utc,
                   personal_context_entries.updated_at_utc,
                   personal_context_entries.scope,
                   CASE WHEN meeting_profiles.id IS NULL THEN ''
                        WHEN TRIM(meeting_profiles.company) = '' OR TRIM(meeting_profiles.role) = '' THEN meeting_profiles.name
                        ELSE meeting_profiles.company || ' — ' || meeting_profiles.role END
            FROM personal_context_entries
            LEFT JOIN meeting_profiles ON meeting_profiles.id = personal_context_entries.meeting_profile_id
            WHERE personal_context_entries.id = ?
            """, id);
        // Only the first step is used. Since id is the primary key, at most one row can match, and
        // no match gives null.
        return Task.FromResult<PersonalContextEntry?>(statement.Step() == WinSqliteStepResult.Row
            ? ReadPersonalContextEntry(statement)
            : null);
    }

    /// <summary>
    /// Inserts or updates a personal context entry after checking that its scope and profile id
    /// agree.
    /// </summary>
    public Task UpsertPersonalContextEntryAsync(
        PersonalContextUpsert entry,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Runs before any connection opens, so a scope mismatch never reaches the database.
        ValidateScope(entry.Scope, entry.MeetingProfileId);
        var now = DateTimeOffset.UtcNow.ToString("O");
        // A missing id gets a generated ctx_… value, which makes every such call an insert. A
        // caller-supplied id is trimmed and may update an existing row.
        var id = string.IsNullOrWhiteSpace(entry.Id) ? $"ctx_{Guid.NewGuid():N}" : entry.Id.Trim();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // created_at_utc is absent from the update list, so an update keeps the first creation
        // time and only moves updated_at_utc. The profile id is bound as given, untrimmed.
        connection.Execute("""
            INSERT INTO personal_context_entries (
                id,
                meeting_profile_id,
                category,
                title,
                content,
                tags,
                source_kind,
                source_description,
                is_active,
                created_at_utc,
                updated_at_utc
                ,scope
            )
            VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
            ON CONFLICT(id) DO UPDATE SET
                meeting_profile_id = excluded.meeting_profile_id,
                category = excluded.category,
                title = excluded.title,
                content = excluded.content,
                tags = excluded.tags,
                source_kind = excluded.source_kind,
                source_description = excluded.source_description,
                is_active = excluded.is_active,
                scope = excluded.scope,
                updated_at_utc = excluded.updated_at_utc
            """,
            id,
            entry.MeetingProfileId,
            entry.Category.Trim(),
            entry.Title.Trim(),
            entry.Content.Trim(),
            JsonSerializer.Serialize(entry.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim()).ToArray()),
            entry.SourceKind.Trim(),
            entry.SourceDescription.Trim(),
            entry.IsActive,
            now,
            now,
            entry.Scope.ToString());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes a single entry by id; an unknown id is a no-op.
    /// </summary>
    public Task DeletePersonalContextEntryAsync(string id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        connection.Execute("""
            DELETE FROM personal_context_entries
            WHERE id = ?
            """, id);
        return Task.CompletedTask;
    }


    /// <summary>
    /// Loads every personal context entry in the database, across all profiles and scopes, and
    /// leaves any narrowing by the request to PersonalContextRetriever.
    /// </summary>
    public async Task<PersonalContextRetrievalResult> RetrievePersonalContextAsync(
        PersonalContextRetrievalRequest request,
        CancellationToken cancellationToken = default)
    {
        // The awaited task is already complete, so this await does not yield and the whole method
        // runs synchronously.
        var entries = await ListAllPersonalContextEntriesAsync(cancellationToken);
        return _personalContextRetriever.Retrieve(request, entries);
    }


    /// <summary>
    /// Records a session when it starts. INSERT OR IGNORE makes a repeated call with the same id a
    /// no-op, so the first stored version of the session stays.
    /// </summary>
    public Task CreateMeetingHistorySessionAsync(MeetingHistorySession session, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // Timestamps are written as round-trip "O" strings. A missing end time binds as NULL
        // through the nullable chain.
        connection.Execute("""
            INSERT OR IGNORE INTO meeting_history_sessions (id, interview_profile_id, profile_name, company, role, started_at_utc, ended_at_utc, mode, end_reason, question_count, display_title, is_interrupted) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
            """, session.Id, session.InterviewProfileId, session.ProfileName, session.Company, session.Role, session.StartedAtUtc.ToString("O"), session.EndedAtUtc?.ToString("O"), session.Mode, session.EndReason, session.QuestionCount, session.DisplayTitle, session.IsInterrupted);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Inserts a question item, or on a repeated id updates only the answer-related fields.
    /// Sequence, question texts, classification and link stay as first written, so the item can be
    /// saved early and filled in as the answer streams.
    /// </summary>
    public Task UpsertMeetingHistoryItemAsync(MeetingHistoryItem item, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // Lists are stored as JSON arrays. Boxed nullable numbers with no value reach Bind as null
        // and are stored as SQL NULL.
        connection.Execute("""
            INSERT INTO meeting_history_items (id, session_id, sequence_number, accepted_at_utc, original_question_text, actionable_question_text, classification, linked_previous_question_id, requested_subtopics, answer_text, answer_source, prepared_match_confidence, is_completed, is_interrupted, ttfss_ms, personal_context_titles) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
            ON CONFLICT(id) DO UPDATE SET answer_text=excluded.answer_text, answer_source=excluded.answer_source, prepared_match_confidence=excluded.prepared_match_confidence, is_completed=excluded.is_completed, is_interrupted=excluded.is_interrupted, ttfss_ms=excluded.ttfss_ms, personal_context_titles=excluded.personal_context_titles
            """, item.Id, item.SessionId, item.Sequence, item.AcceptedAtUtc.ToString("O"), item.OriginalQuestionText, item.ActionableQuestionText, item.Classification, item.LinkedPreviousQuestionId, JsonSerializer.Serialize(item.RequestedSubtopics), item.AnswerText, item.AnswerSource, item.PreparedMatchConfidence, item.IsCompleted, item.IsInterrupted, item.TimeToFirstSpeakableSentenceMs, JsonSerializer.Serialize(item.PersonalContextTitles));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes a session by setting its end time, reason, question count and interrupted flag.
    /// </summary>
    public Task FinalizeMeetingHistorySessionAsync(string sessionId, DateTimeOffset endedAtUtc, string endReason, int questionCount, bool interrupted, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // Plain UPDATE: an unknown session id updates nothing and raises no error.
        connection.Execute("UPDATE meeting_history_sessions SET ended_at_utc=?, end_reason=?, question_count=?, is_interrupted=? WHERE id=?", endedAtUtc.ToString("O"), endReason, questionCount, interrupted, sessionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns sessions newest first. The "O" format keeps lexical and chronological order aligned
    /// for timestamps with the same offset.
    /// </summary>
    public Task<IReadOnlyList<MeetingHistorySession>> ListMeetingHistorySessionsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        using var statement = connection.Prepare("SELECT id, interview_profile_id, profile_name, company, role, started_at_utc, ended_at_utc, mode, end_reason, question_count, display_title, is_interrupted FROM meeting_history_sessions ORDER BY started_at_utc DESC");
        var sessions = new List<MeetingHistorySession>();
        while (statement.Step() == WinSqliteStepResult.Row) sessions.Add(ReadHistorySession(statement));
        return Task.FromResult<IReadOnlyList<MeetingHistorySession>>(sessions);
    }

    /// <summary>
    /// Returns null when the session is missing; otherwise the session with its items in sequence
    /// order.
    /// </summary>
    public Task<MeetingHistorySessionDetail?> GetMeetingHistorySessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        using var statement = connection.Prepare("SELECT id, interview_profile_id, profile_name, company, role, started_at_utc, ended_at_utc, mode, end_reason, question_count, display_title, is_interrupted FROM meeting_history_sessions WHERE id=?", sessionId);
        // Only the first row is read, since id is the session's primary key.
        if (statement.Step() != WinSqliteStepResult.Row) return Task.FromResult<MeetingHistorySessionDetail?>(null);
        var session = ReadHistorySession(statement);
        // A second statement on the same connection reads the items while the session statement is
        // still open.
        using var items = connection.Prepare("SELECT id, session_id, sequence_number, accepted_at_utc, original_question_text, actionable_question_text, classification, linked_previous_question_id, requested_subtopics, answer_text, answer_source, prepared_match_confidence, is_completed, is_interrupted, ttfss_ms, personal_context_titles FROM meeting_history_items WHERE session_id=? ORDER BY sequence_number", sessionId);
        var records = new List<MeetingHistoryItem>();
        while (items.Step() == WinSqliteStepResult.Row) records.Add(new MeetingHistoryItem(items.ColumnText(0), items.ColumnText(1), items.ColumnInt(2), ParseTimestamp(items.ColumnText(3)) ?? DateTimeOffset.MinValue, items.ColumnText(4), items.ColumnText(5), items.ColumnText(6), items.ColumnText(7), DeserializeStringArray(items.ColumnText(8)), items.ColumnText(9), items.ColumnText(10), items.ColumnDoubleOrNull(11), items.ColumnInt(12) != 0, items.ColumnInt(13) != 0, items.ColumnDoubleOrNull(14), DeserializeStringArray(items.ColumnText(15))));
        return Task.FromResult<MeetingHistorySessionDetail?>(new MeetingHistorySessionDetail(session, records));
    }

    /// <summary>
    /// Saves the full start request as JSON in the settings column, next to the session id, profile
    /// and start time.
    /// </summary>
    public Task CreateMeetingHistoryRecordAsync(MeetingHistoryStartRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // As with the history session, the first start of a session id wins.
        connection.Execute("INSERT OR IGNORE INTO meeting_history_records (session_id, interview_profile_id, started_at_utc, settings) VALUES (?, ?, ?, ?)",
            request.SessionId, request.InterviewProfileId, request.StartedAtUtc.ToString("O"), JsonSerializer.Serialize(request));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the transcript session row for a live session id.
    /// </summary>
    public Task StartTranscriptSessionAsync(TranscriptSessionRecord session, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        // A restart of the same session replaces the row, since its audio source may have changed.
        connection.Execute("INSERT OR REPLACE INTO transcript_sessions (session_id, interview_profile_id, session_type, started_at_utc, source, audio_source, uses_continuous_vad) VALUES (?, ?, ?, ?, ?, ?, ?)",
            session.SessionId, session.InterviewProfileId, session.SessionType, session.StartedAtUtc.ToString("O"), session.Source, session.AudioSource, session.UsesContinuousVoiceActivityDetection);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deleting by id and deleting everything share one routine; the boolean, not the null id,
    /// selects which branch runs.
    /// </summary>
    public Task DeleteMeetingHistorySessionAsync(string sessionId, CancellationToken cancellationToken = default) => DeleteHistoryAsync(sessionId, false, cancellationToken);
    public Task DeleteAllMeetingHistoryAsync(CancellationToken cancellationToken = default) => DeleteHistoryAsync(null, true, cancellationToken);

    /// <summary>
    /// Clears the four history tables in one transaction, items first, then sessions, configuration
    /// records and transcript sessions, so a failure leaves all of them unchanged.
    /// </summary>
    private Task DeleteHistoryAsync(string? id, bool all, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        connection.Execute("BEGIN IMMEDIATE");
        try
        {
            // With all set, the id is ignored and every row in each table is removed.
            if (all) { connection.Execute("DELETE FROM meeting_history_items"); connection.Execute("DELETE FROM meeting_history_sessions"); connection.Execute("DELETE FROM meeting_history_records"); connection.Execute("DELETE FROM transcript_sessions"); }
            else { connection.Execute("DELETE FROM meeting_history_items WHERE session_id=?", id); connection.Execute("DELETE FROM meeting_history_sessions WHERE id=?", id); connection.Execute("DELETE FROM meeting_history_records WHERE session_id=?", id); connection.Execute("DELETE FROM transcript_sessions WHERE session_id=?", id); }
            connection.Execute("COMMIT");
            return Task.CompletedTask;
        }
        catch { try { connection.Execute("ROLLBACK"); } catch {} throw; }
    }

    /// <summary>
    /// Column positions follow the SELECT shared by the list and detail queries. An unreadable
    /// start time becomes DateTimeOffset.MinValue, an empty or NULL end time stays null, and NULL
    /// text columns read as empty strings.
    /// </summary>
    private static MeetingHistorySession ReadHistorySession(WinSqliteStatement statement) => new(statement.ColumnText(0), statement.ColumnText(1), statement.ColumnText(2), statement.ColumnText(3), statement.ColumnText(4), ParseTimestamp(statement.ColumnText(5)) ?? DateTimeOffset.MinValue, ParseTimestamp(statement.ColumnText(6)), statement.ColumnText(7), statement.ColumnText(8), statement.ColumnInt(9), statement.ColumnText(10), statement.ColumnInt(11) != 0);

    /// <summary>
    /// Maps a row in the shared personal-context column order. Tags fall back to an empty list on
    /// bad JSON, timestamps may be null, an unknown scope falls back to InterviewProfile, and
    /// column 12 is the display label from the CASE expression.
    /// </summary>
    private static PersonalContextEntry ReadPersonalContextEntry(WinSqliteStatement statement)
        => new(
            statement.ColumnText(0),
            statement.ColumnTextOrNull(1),
            statement.ColumnText(2),
            statement.ColumnText(3),
            statement.ColumnText(4),
            DeserializeStringArray(statement.ColumnText(5)),
            statement.ColumnText(6),
            statement.ColumnText(7),
            statement.ColumnInt(8) != 0,
            ParseTimestamp(statement.ColumnText(9)),
            ParseTimestamp(statement.ColumnText(10)),
            Enum.TryParse<PersonalContextScope>(statement.ColumnText(11), out var scope) ? scope : PersonalContextScope.InterviewProfile,
            statement.ColumnText(12));

    /// <summary>
    /// Reads every personal context row, with no scope, profile or active filter, for the
    /// retriever.
    /// </summary>
    private Task<IReadOnlyList<PersonalContextEntry>> ListAllPersonalContextEntriesAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var connection = WinSqliteConnection.Open(_databasePath);
        using var statement = connection.Prepare("""
            SELECT personal_context_entries.id, personal_context_entries.meeting_profile_id,
                   personal_context_entries.category, personal_context_entries.title,
                   personal_context_entries.content, personal_context_entries.tags,
                   personal_context_entries.source_kind, personal_context_entries.source_description,
                   personal_context_entries.is_active, personal_context_entries.created_at_utc,
                   personal_context_entries.updated_at_utc, personal_context_entries.scope,
                   CASE WHEN meeting_profiles.id IS NULL THEN ''
                        WHEN TRIM(meeting_profiles.company) = '' OR TRIM(meeting_profiles.role) = '' THEN meeting_profiles.name
                        ELSE meeting_profiles.company || ' — ' || meeting_profiles.role END
            FROM personal_context_entries
            LEFT JOIN meeting_profiles ON meeting_profiles.id = personal_context_entries.meeting_profile_id
            ORDER BY personal_context_entries.category, personal_context_entries.title
            """);
        var entries = new List<PersonalContextEntry>();
        while (statement.Step() == WinSqliteStepResult.Row) entries.Add(ReadPersonalContextEntry(statement));
        return Task.FromResult<IReadOnlyList<PersonalContextEntry>>(entries);
    }

    /// <summary>
    /// Reusable entries must not name a profile and profile-scoped entries must name one; null,
    /// empty and whitespace all count as no profile.
    /// </summary>
    private static void ValidateScope(PersonalContextScope scope, string? meetingProfileId)
    {
        if (scope == PersonalContextScope.Reusable && !string.IsNullOrWhiteSpace(meetingProfileId))
            throw new ArgumentException("Reusable personal context cannot have a profile ID.");
        if (scope == PersonalContextScope.InterviewProfile && string.IsNullOrWhiteSpace(meetingProfileId))
            throw new ArgumentException("Interview-profile personal context requires a profile ID.");
    }

    /// <summary>
    /// Turns a stored JSON text into a list of strings, so '["a","b"]' gives two items.
    /// </summary>
    private static IReadOnlyList<string> DeserializeStringArray(string json)
    {
        try
        {
            // The JSON text "null" deserializes to null and becomes an empty list.
            return JsonSerializer.Deserialize<string[]>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Parses with the current culture's rules. The "O" strings written by this class parse back,
    /// while empty or unreadable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string value)
        => DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;

    private static void AddColumnIfMissing(
        WinSqliteConnection connection,
        string table,
        string column,
        string definition)
    {
        // table_info returns one row per column, with the column name at index 1. The table name
        // is concatenated into the SQL, which works here because only fixed literals are passed
        // in.
        using var statement = connection.Prepare("PRAGMA table_info(" + table + ")");
        while (statement.Step() == WinSqliteStepResult.Row)
        {
            if (string.Equals(statement.ColumnText(1), column, StringComparison.OrdinalIgnoreCase))
                return;
        }

        connection.Execute($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
    }

    /// <summary>
    /// Rebuilds personal_context_entries to add a NOT NULL scope column and make meeting_profile_id
    /// nullable. SQLite's ALTER TABLE cannot change a column's nullability, so the table is
    /// renamed, recreated and refilled.
    /// </summary>
    private static void MigratePersonalContextScope(WinSqliteConnection connection)
    {
        // The presence of scope is the marker that the rebuild already happened, so later starts
        // return here.
        if (ColumnExists(connection, "personal_context_entries", "scope")) return;
        connection.Execute("BEGIN IMMEDIATE");
        try
        {
            // Renaming keeps the existing rows readable while the new table takes the original
            // name.
            connection.Execute(
                "ALTER TABLE personal_context_entries RENAME TO personal_context_entries_legacy_phase25");
            // Same columns as before plus scope, with meeting_profile_id now nullable so reusable
            // entries can store NULL.
            connection.Execute("""
                CREATE TABLE personal_context_entries (
                    id TEXT PRIMARY KEY,
                    meeting_profile_id TEXT,
                    scope TEXT NOT NULL,
                    category TEXT NOT NULL,
                    title TEXT NOT NULL,
                    content TEXT NOT NULL,
                    tags TEXT NOT NULL DEFAULT '[]',
                    source_kind TEXT NOT NULL DEFAULT '',
                    source_description TEXT NOT NULL DEFAULT '',
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at_utc TEXT NOT NULL,
                    updated_at_utc TEXT NOT NULL,
                    FOREIGN KEY(meeting_profile_id) REFERENCES meeting_profiles(id)
                )
                """);
            // Every existing row becomes profile-scoped. NULLIF(TRIM(...), '') turns blank profile
            // ids into NULL, so an id of "  " is stored as NULL.
            connection.Execute("""
                INSERT INTO personal_context_entries
                    (id, meeting_profile_id, scope, category, title, content, tags,
                     source_kind, source_description, is_active, created_at_utc, updated_at_utc)
                SELECT id, NULLIF(TRIM(meeting_profile_id), ''), 'InterviewProfile', category,
                       title, content, tags, source_kind, source_description, is_active,
                       created_at_utc, updated_at_utc
                FROM personal_context_entries_legacy_phase25
                """);
            connection.Execute("DROP TABLE personal_context_entries_legacy_phase25");
            connection.Execute("COMMIT");
        }
        catch
        {
            try { connection.Execute("ROLLBACK"); } catch { /* Preserve source error. */ }
            throw;
        }
    }


    /// <summary>
    /// Rebuilds saved_questions with scope and timestamp columns and a nullable profile id, creates
    /// prepared_answer_variations, and copies each row's legacy alternatives JSON into variation
    /// rows, all in one transaction.
    /// </summary>
    private static void MigratePreparedAnswers(WinSqliteConnection connection)
    {
        // Once scope exists the migration has already run, and since it is the only place that
        // creates the variations table, that table already exists too.
        if (ColumnExists(connection, "saved_questions", "scope")) return;
        connection.Execute("BEGIN IMMEDIATE");
        try {
            connection.Execute("ALTER TABLE saved_questions RENAME TO saved_questions_legacy_phase27b");
            // The new table keeps the alternatives column, which SearchSavedAnswerAsync still
            // reads when a row has no variations.
            connection.Execute("CREATE TABLE saved_questions (id TEXT PRIMARY KEY, meeting_profile_id TEXT, question_text TEXT NOT NULL, answer_text TEXT NOT NULL, category TEXT NOT NULL DEFAULT '', tags TEXT NOT NULL DEFAULT '[]', alternatives TEXT NOT NULL DEFAULT '[]', enabled INTEGER NOT NULL DEFAULT 1, scope TEXT NOT NULL, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL, FOREIGN KEY(meeting_profile_id) REFERENCES meeting_profiles(id))");
            // Each variation row references its question by id; the variations stored for a
            // question come back through ListPreparedAnswerVariations.
            connection.Execute("CREATE TABLE IF NOT EXISTS prepared_answer_variations (id TEXT PRIMARY KEY, prepared_answer_id TEXT NOT NULL, variation_text TEXT NOT NULL, created_at_utc TEXT NOT NULL, FOREIGN KEY(prepared_answer_id) REFERENCES saved_questions(id))");
            var now=DateTimeOffset.UtcNow.ToString("O");
            // Legacy rows have no timestamps, so every migrated row gets the migration time for
            // both created and updated. All rows become profile-scoped, and blank profile ids
            // become NULL.
            connection.Execute("INSERT INTO saved_questions (id, meeting_profile_id, question_text, answer_text, category, tags, alternatives, enabled, scope, created_at_utc, updated_at_utc) SELECT id, NULLIF(TRIM(meeting_profile_id), ''), question_text, answer_text, category, tags, alternatives, enabled, 'InterviewProfile', ?, ? FROM saved_questions_legacy_phase27b",now,now);
            // Reads the legacy alternatives while the inserts run on the same connection inside
            // the open transaction.
            using var rows=connection.Prepare("SELECT id, alternatives FROM saved_questions_legacy_phase27b");
            while(rows.Step()==WinSqliteStepResult.Row) foreach(var variation in DeserializeStringArray(rows.ColumnText(1)).Where(x=>!string.IsNullOrWhiteSpace(x))) connection.Execute("INSERT INTO prepared_answer_variations (id, prepared_answer_id, variation_text, created_at_utc) VALUES (?, ?, ?, ?)",$"variation_{Guid.NewGuid():N}",rows.ColumnText(0),variation,now);
            // The legacy table is dropped only after both copies succeed, so a failure rolls back
            // to the original table.
            connection.Execute("DROP TABLE saved_questions_legacy_phase27b"); connection.Execute("COMMIT");
        }catch{try{connection.Execute("ROLLBACK");}catch{} throw;}
    }
    /// <summary>
    /// Moves every prepared answer and personal context entry tied to the fixed id
    /// "profile_default_interview" into reusable scope, then deletes that profile row. The three
    /// steps share one transaction.
    /// </summary>
    private static void MigrateObsoleteDefaultProfile(WinSqliteConnection connection)
    {
        connection.Execute("BEGIN IMMEDIATE");
        try
        {
            // Scope and profile id change together, keeping the rule that reusable rows store a
            // NULL profile.
            connection.Execute("UPDATE saved_questions SET scope='Reusable', meeting_profile_id=NULL WHERE meeting_profile_id=?", "profile_default_interview");
            connection.Execute("UPDATE personal_context_entries SET scope='Reusable', meeting_profile_id=NULL WHERE meeting_profile_id=?", "profile_default_interview");
            connection.Execute("DELETE FROM meeting_profiles WHERE id=?", "profile_default_interview");
            connection.Execute("COMMIT");
        }
        catch { try { connection.Execute("ROLLBACK"); } catch {} throw; }
    }


    /// <summary>
    /// Returns a question's variations ordered by creation time, with the id as tie-breaker. Rows
    /// written by one upsert share a timestamp, so among those the id decides the order.
    /// </summary>
    private static IReadOnlyList<PreparedAnswerVariation> ListPreparedAnswerVariations(WinSqliteConnection connection,string id)
    { using var statement=connection.Prepare("SELECT id, prepared_answer_id, variation_text, created_at_utc FROM prepared_answer_variations WHERE prepared_answer_id=? ORDER BY created_at_utc, id",id);var variations=new List<PreparedAnswerVariation>();while(statement.Step()==WinSqliteStepResult.Row)variations.Add(new(statement.ColumnText(0),statement.ColumnText(1),statement.ColumnText(2),ParseTimestamp(statement.ColumnText(3))??DateTimeOffset.MinValue));return variations; }
    /// <summary>
    /// Requires a canonical question and an exact answer, and a profile id for profile scope. Every
    /// variation must be non-blank and normalize to a form not yet seen. For example, canonical
    /// "Why us?" with variation "why US" both normalize to "why us", so the variation is rejected.
    /// </summary>
    private static void ValidatePreparedAnswer(PreparedAnswerUpsert entry)
    { if(string.IsNullOrWhiteSpace(entry.CanonicalQuestion)) throw new ArgumentException("A canonical question is required."); if(string.IsNullOrWhiteSpace(entry.ExactAnswer)) throw new ArgumentException("An exact answer is required."); if(entry.Scope==PreparedAnswerScope.InterviewProfile&&string.IsNullOrWhiteSpace(entry.MeetingProfileId)) throw new ArgumentException("A profile is required for interview-profile scope."); var forms=new HashSet<string>(StringComparer.OrdinalIgnoreCase){NormalizePreparedQuestion(entry.CanonicalQuestion)};foreach(var variation in entry.Variations){if(string.IsNullOrWhiteSpace(variation)) throw new ArgumentException("Question variations cannot be empty.");if(!forms.Add(NormalizePreparedQuestion(variation))) throw new ArgumentException("Variations must not duplicate the canonical question or another variation.");}}
    /// <summary>
    /// Trims, drops punctuation characters, splits on any whitespace, lowercases each word and
    /// joins the words with single spaces. "  What's your   Greatest strength? " becomes "whats
    /// your greatest strength", so spacing, case and punctuation differences compare equal.
    /// </summary>
    private static string NormalizePreparedQuestion(string text)=>string.Concat(text.Trim().Where(c=>!char.IsPunctuation(c))).Split(default(char[]),StringSplitOptions.RemoveEmptyEntries).Aggregate(string.Empty,(a,b)=>a.Length==0?b.ToLowerInvariant():a+" "+b.ToLowerInvariant());
    private static bool ColumnExists(WinSqliteConnection connection,string table,string column){using var statement=connection.Prepare("PRAGMA table_info("+table+")");while(statement.Step()==WinSqliteStepResult.Row)if(string.Equals(statement.ColumnText(1),column,StringComparison.OrdinalIgnoreCase))return true;return false;}

    /// <summary>
    /// The native calls take NUL-terminated UTF-8 strings with a length of -1, so a terminator is
    /// appended before encoding.
    /// </summary>
    private static byte[] ToUtf8(string value)
    {
        return Encoding.UTF8.GetBytes(value + '\0');
    }

    /// <summary>
    /// Owns one native sqlite3 handle for the life of a using block. Statements prepared from it
    /// hold the raw handle and must be disposed before the connection.
    /// </summary>
    private sealed class WinSqliteConnection : IDisposable
    {
        /// <summary>
        /// SQLITE_OK result code, checked after open, prepare and bind.
        /// </summary>
        private const int SqliteOk = 0;
        private const int SqliteOpenReadWrite = 0x00000002;
        private const int SqliteOpenCreate = 0x00000004;
        private const int SqliteOpenFullMutex = 0x00010000;

        /// <summary>
        /// Native database handle; set to zero on dispose, and EnsureOpen checks for zero.
        /// </summary>
        private nint _database;

        private WinSqliteConnection(nint database)
        {
            _database = database;
        }

        /// <summary>
        /// Opens or creates the file for reading and writing in serialized threading mode, with the
        /// default VFS.
        /// </summary>
        public static WinSqliteConnection Open(string path)
        {
            // SQLite can hand back a handle even when opening fails, which is why the error path
            // checks it.
            var result = Native.sqlite3_open_v2(
                ToUtf8(path),
                out var database,
                SqliteOpenCreate | SqliteOpenReadWrite | SqliteOpenFullMutex,
                nint.Zero);
            // On failure the message comes from the handle when one exists, and the handle is
            // closed before throwing so it does not leak.
            if (result != SqliteOk)
            {
                var message = database == nint.Zero
                    ? "Unable to open SQLite database."
                    : Native.ErrorMessage(database);

                if (database != nint.Zero)
                    Native.sqlite3_close(database);
                throw new InvalidOperationException(message);
            }

            return new WinSqliteConnection(database);
        }

        /// <summary>
        /// Prepares, binds and steps once. This suits statements that return no rows; for a query
        /// only the first row is produced and it is discarded.
        /// </summary>
        public void Execute(string sql, params object?[] parameters)
        {
            using var statement = Prepare(sql, parameters);
            var result = statement.Step();
            // Step already throws on error codes, so this check only matters if Step gains new
            // results.
            if (result != WinSqliteStepResult.Done && result != WinSqliteStepResult.Row)
                throw new InvalidOperationException($"Unexpected SQLite result: {result}.");
        }

        /// <summary>
        /// prepare_v2 compiles only the first statement in the text and the tail pointer is not
        /// requested, so each call must carry exactly one SQL statement. Placeholders are bound in
        /// order, with parameters[0] going to ?1.
        /// </summary>
        public WinSqliteStatement Prepare(string sql, params object?[] parameters)
        {
            EnsureOpen();
            // A byte count of -1 tells SQLite to read up to the terminator added by ToUtf8.
            if (Native.sqlite3_prepare_v2(
                    _database,
                    ToUtf8(sql),
                    -1,
                    out var statement,
                    nint.Zero) != SqliteOk)
            {
                throw new InvalidOperationException(Native.ErrorMessage(_database));
            }

            // The statement keeps the database handle so later bind and step failures can fetch
            // the connection's error message.
            var wrapper = new WinSqliteStatement(_database, statement);
            for (var index = 0; index < parameters.Length; index++)
                wrapper.Bind(index + 1, parameters[index]);
            return wrapper;
        }

        /// <summary>
        /// Closing twice is harmless because the handle is zeroed after the first close.
        /// </summary>
        public void Dispose()
        {
            if (_database == nint.Zero)
                return;
            Native.sqlite3_close(_database);
            _database = nint.Zero;
        }

        private void EnsureOpen()
        {
            if (_database == nint.Zero)
                throw new ObjectDisposedException(nameof(WinSqliteConnection));
        }
    }

    /// <summary>
    /// Wraps one prepared statement: binds parameters, steps through rows and reads columns by
    /// zero-based index.
    /// </summary>
    private sealed class WinSqliteStatement : IDisposable
    {
        private const int SqliteOk = 0;
        private const int SqliteRow = 100;
        private const int SqliteDone = 101;
        /// <summary>
        /// SQLITE_TRANSIENT tells SQLite to copy the bound bytes at once, because the managed
        /// buffer is free to move or be collected after the call.
        /// </summary>
        private static readonly nint SqliteTransient = new(-1);

        private readonly nint _database;

        private nint _statement;

        public WinSqliteStatement(nint database, nint statement)
        {
            _database = database;
            _statement = statement;
        }

        /// <summary>
        /// Parameter indexes are 1-based, as SQLite expects.
        /// </summary>
        public void Bind(int index, object? value)
        {
            EnsureOpen();
            // Only null, string, int, double and bool are accepted. Booleans become 1 or 0, and
            // any other type, such as long or DateTimeOffset, throws NotSupportedException, which
            // is why timestamps are formatted to text before binding.
            var result = value switch
            {
                null => Native.sqlite3_bind_null(_statement, index),
                string text => Native.sqlite3_bind_text(
                    _statement,
                    index,
                    ToUtf8(text),
                    -1,
                    SqliteTransient),
                int integer => Native.sqlite3_bind_int(_statement, index, integer),
                double real => Native.sqlite3_bind_double(_statement, index, real),
                bool boolean => Native.sqlite3_bind_int(_statement, index, boolean ? 1 : 0),
                _ => throw new NotSupportedException(
                    $"Unsupported SQLite parameter type {value.GetType().Name}.")
            };
            if (result != SqliteOk)
                throw new InvalidOperationException(Native.ErrorMessage(_database));
        }

        /// <summary>
        /// Maps SQLITE_ROW and SQLITE_DONE to the enum. Any other code, such as a busy or
        /// constraint failure, throws with the connection's message and the numeric code.
        /// </summary>
        public WinSqliteStepResult Step()
        {
            EnsureOpen();
            var result = Native.sqlite3_step(_statement);
            return result switch
            {
                SqliteRow => WinSqliteStepResult.Row,
                SqliteDone => WinSqliteStepResult.Done,
                _ => throw new InvalidOperationException(
                    $"{Native.ErrorMessage(_database)} SQLite code {result}.")
            };
        }

        /// <summary>
        /// A NULL column gives a null pointer and reads as an empty string. The text is copied
        /// right away because SQLite's pointer is only valid until the next step or finalize.
        /// </summary>
        public string ColumnText(int index)
        {
            EnsureOpen();
            var value = Native.sqlite3_column_text(_statement, index);
            return value == nint.Zero ? string.Empty : Marshal.PtrToStringUTF8(value) ?? string.Empty;
        }

        /// <summary>
        /// Same as ColumnText but keeps SQL NULL as null, for columns where no value differs from
        /// an empty value.
        /// </summary>
        public string? ColumnTextOrNull(int index)
        {
            EnsureOpen();
            var value = Native.sqlite3_column_text(_statement, index);
            return value == nint.Zero ? null : Marshal.PtrToStringUTF8(value);
        }

        public int ColumnInt(int index)
        {
            EnsureOpen();
            return Native.sqlite3_column_int(_statement, index);
        }

        /// <summary>
        /// Uses the text form to detect NULL, so NULL and empty text both give null; a stored 0.82
        /// reads as text "0.82" and then as the double 0.82.
        /// </summary>
        public double? ColumnDoubleOrNull(int index)
            => ColumnText(index).Length == 0 ? null : Native.sqlite3_column_double(_statement, index);

        public void Dispose()
        {
            if (_statement == nint.Zero)
                return;
            Native.sqlite3_finalize(_statement);
            _statement = nint.Zero;
        }

        private void EnsureOpen()
        {
            if (_statement == nint.Zero)
                throw new ObjectDisposedException(nameof(WinSqliteStatement));
        }
    }

    /// <summary>
    /// P/Invoke declarations for the winsqlite3 library, all cdecl. Byte arrays are passed as
    /// pointers to their first element for the duration of each call.
    /// </summary>
    private static class Native
    {
        /// <summary>
        /// The flags and VFS arguments come straight from WinSqliteConnection.Open, which passes
        /// zero for the default VFS.
        /// </summary>
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open_v2(
            byte[] filename,
            out nint database,
            int flags,
            nint vfs);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close(nint database);

        /// <summary>
        /// Kept private because it returns a raw pointer; ErrorMessage wraps it and converts the
        /// pointer to a string.
        /// </summary>
        [DllImport("winsqlite3", EntryPoint = "sqlite3_errmsg", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint sqlite3_errmsg_native(nint database);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_null(nint statement, int index);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_double(nint statement, int index, double value);
        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern double sqlite3_column_double(nint statement, int index);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_prepare_v2(
            nint database,
            byte[] sql,
            int byteCount,
            out nint statement,
            nint tail);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_step(nint statement);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_finalize(nint statement);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_text(
            nint statement,
            int index,
            byte[] value,
            int byteCount,
            nint destructor);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_int(nint statement, int index, int value);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_column_text(nint statement, int index);

        [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_int(nint statement, int index);

        /// <summary>
        /// Reads the most recent error text for the handle, falling back to "SQLite error." when no
        /// message pointer comes back.
        /// </summary>
        public static string ErrorMessage(nint database)
        {
            var pointer = sqlite3_errmsg_native(database);
            return pointer == nint.Zero ? "SQLite error." : Marshal.PtrToStringUTF8(pointer) ?? "SQLite error.";
        }
    }

    /// <summary>
    /// Only the two successful step outcomes exist; every other SQLite result is raised as an
    /// exception inside Step.
    /// </summary>
    private enum WinSqliteStepResult
    {
        Row,
        Done
    }
}
