/*
 * Measures time elapsed since construction from Stopwatch timestamps, so wall-clock changes do not
 * affect it.
 */
using System.Diagnostics;
using MeetingQuestionAssistant.Core.Abstractions;

namespace MeetingQuestionAssistant.Core.Engine;

public sealed class StopwatchMonotonicClock : IMonotonicClock
{
    private readonly long _start = Stopwatch.GetTimestamp();

    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(_start);
}
