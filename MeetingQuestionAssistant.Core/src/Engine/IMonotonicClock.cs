namespace MeetingQuestionAssistant.Core.Abstractions;

/// <summary>Time that only moves forward, for measuring durations inside a session.</summary>
public interface IMonotonicClock
{
    TimeSpan Elapsed { get; }
}
