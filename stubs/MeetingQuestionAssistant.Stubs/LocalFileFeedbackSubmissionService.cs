/*
 * Writes each submission to a new file named by UTC time and a GUID, and reports success whenever
 * the write does not throw.
 */
using System.Text.Json;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Stubs;

/// <summary>
/// STAND-IN for the hosted feedback backend, which can't be had here. Each submission is kept as one
/// JSON file in the local "feedback" folder.
/// </summary>
public sealed class LocalFileFeedbackSubmissionService : IFeedbackSubmissionService
{
    private readonly string _folder;

    public LocalFileFeedbackSubmissionService(string? rootPath = null)
    {
        _folder = Path.Combine(StubDataFolder.Resolve(rootPath), "feedback");
    }

    public async Task<FeedbackSubmissionResult> SubmitAsync(AuthSession session, FeedbackSubmission submission, CancellationToken cancellationToken = default)
    {
        var submittedAtUtc = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, $"{submittedAtUtc:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}.json");
        var record = new
        {
            UserId = session.User.Id,
            session.User.Email,
            Type = submission.Type.ToString(),
            submission.Title,
            submission.Description,
            SubmittedAtUtc = submittedAtUtc
        };
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(record), cancellationToken);
        return new FeedbackSubmissionResult(true, "Thanks! Your feedback has been saved.");
    }
}
