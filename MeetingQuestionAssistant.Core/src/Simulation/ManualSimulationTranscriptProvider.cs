/*
 * Each injected text becomes one transcript event with a numbered "manual-" segment id. The event
 * is added to a ten-item history under a lock, then awaited through the constructor's consumer
 * outside the lock, without cancellation.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Simulation;

/// <summary>Turns hand-typed transcript text into engine events and keeps the last few for display.</summary>
public sealed class ManualSimulationTranscriptProvider(Func<TranscriptEvent, CancellationToken, ValueTask> consumer)
{
    private const int RecentLimit = 10;
    private readonly Queue<TranscriptEvent> _recent = new();
    private int _sequence;

    public IReadOnlyList<TranscriptEvent> RecentEvents
    {
        // The queue holds the oldest event first, so reversing it puts the latest injection at
        // index 0; an array copy is returned.
        get { lock (_recent) return _recent.Reverse().ToArray(); }
    }

    public async Task InjectAsync(AudioSource source, TranscriptEventType eventType, string text)
    {
        var transcriptEvent = new TranscriptEvent(eventType, source, text, $"manual-{Interlocked.Increment(ref _sequence)}", "MANUAL");
        lock (_recent)
        {
            _recent.Enqueue(transcriptEvent);
            if (_recent.Count > RecentLimit) _recent.Dequeue();
        }
        await consumer(transcriptEvent, CancellationToken.None);
    }
}
