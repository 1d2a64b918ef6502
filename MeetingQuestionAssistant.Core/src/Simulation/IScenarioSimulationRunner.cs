namespace MeetingQuestionAssistant.Core.Simulation;

public interface IScenarioSimulationRunner
{
    bool IsRunning { get; }

    int StartedRunCount { get; }

    /// <summary>Starts a new run in the background and returns once it is under way.</summary>
    Task StartAsync();

    /// <summary>Stops the current run, if any, and waits for it to end.</summary>
    Task CancelAsync();
}
