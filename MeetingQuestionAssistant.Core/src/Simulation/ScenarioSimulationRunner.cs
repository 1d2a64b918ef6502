/*
 * Plays a list of steps into a consumer on a thread-pool task, one event per step after that
 * step's scaled delay; the built-in interview is used when no list is given. StartAsync first
 * cancels and awaits any run in progress, then starts a new numbered run under a lock. CancelAsync
 * cancels the shared token source, awaits the run and swallows the cancellation exception. Segment
 * ids carry the run number and step index, so events from successive runs stay distinct.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Simulation;

/// <summary>One scripted transcript event, sent after waiting Delay since the previous one.</summary>
public sealed record ScenarioStep(TimeSpan Delay, AudioSource Source, TranscriptEventType EventType, string Text);

/// <summary>
/// Plays a timed interview script into the consumer. The time scale multiplies every delay:
/// 1 is real time, 0.01 plays a hundred times faster.
/// </summary>
public sealed class ScenarioSimulationRunner(
    Func<TranscriptEvent, CancellationToken, ValueTask> consumer,
    IReadOnlyList<ScenarioStep>? scenario = null,
    double timeScale = 1d) : IScenarioSimulationRunner
{
    /// <summary>
    /// Each delay counts seconds since the previous step, so at time scale 1 the last question
    /// arrives about 64 seconds after the start.
    /// </summary>
    private static readonly IReadOnlyList<ScenarioStep> BuiltInInterview =
    [
        Remote(2, TranscriptEventType.PartialTranscript, "Thanks for joining. To start,"),
        Remote(2, TranscriptEventType.FinalTranscript, "Thanks for joining. To start, can you tell me about yourself?"),
        Mic(6, TranscriptEventType.FinalTranscript, "Sure. I have spent the last few years building internal tools for a support team."),
        Remote(10, TranscriptEventType.FinalTranscript, "Why are you interested in this role?"),
        Mic(6, TranscriptEventType.FinalTranscript, "I want to work closer to customers and on a larger product."),
        Remote(10, TranscriptEventType.FinalTranscript, "Tell me about a time you had to fix a difficult production issue."),
        Mic(8, TranscriptEventType.FinalTranscript, "We once had a queue that silently stopped processing orders overnight."),
        Remote(8, TranscriptEventType.FinalTranscript, "What would you do differently next time?"),
        Remote(12, TranscriptEventType.FinalTranscript, "Okay, great. Do you have any questions for us?"),
    ];

    private readonly IReadOnlyList<ScenarioStep> _steps = scenario ?? BuiltInInterview;
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;
    private Task _run = Task.CompletedTask;
    private int _startedRunCount;

    public bool IsRunning => !_run.IsCompleted;

    public int StartedRunCount => Volatile.Read(ref _startedRunCount);

    public async Task StartAsync()
    {
        await CancelAsync();
        lock (_gate)
        {
            _cancellation = new CancellationTokenSource();
            var run = Interlocked.Increment(ref _startedRunCount);
            // The run number is taken before the task starts, so step index 3 of the second run
            // gets segment id scenario-2-3.
            _run = Task.Run(() => PlayAsync(run, _cancellation.Token));
        }
    }

    public async Task CancelAsync()
    {
        Task run;
        lock (_gate)
        {
            _cancellation?.Cancel();
            // The run task is read under the lock and awaited outside it, so the lock is never
            // held while the consumer is still working.
            run = _run;
        }
        try
        {
            // A run that ended with any other exception, such as one thrown by the consumer,
            // rethrows here, and so out of StartAsync too.
            await run;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PlayAsync(int run, CancellationToken cancellationToken)
    {
        for (var index = 0; index < _steps.Count; index++)
        {
            var step = _steps[index];
            // Multiplying a TimeSpan by a double scales the wait: a 6-second step at scale 0.01
            // waits 60 ms. A cancelled token ends the wait with an exception, so no further event
            // is sent.
            await Task.Delay(step.Delay * timeScale, cancellationToken);
            var segment = $"scenario-{run}-{index}";
            await consumer(new TranscriptEvent(step.EventType, step.Source, step.Text, segment, "SCENARIO"), cancellationToken);
        }
    }

    private static ScenarioStep Remote(double seconds, TranscriptEventType type, string text) =>
        new(TimeSpan.FromSeconds(seconds), AudioSource.RemoteAudio, type, text);

    private static ScenarioStep Mic(double seconds, TranscriptEventType type, string text) =>
        new(TimeSpan.FromSeconds(seconds), AudioSource.Microphone, type, text);
}
