namespace MeetingQuestionAssistant.Stubs;

/// <summary>Where the stand-ins keep their local files: the per-user app-data folder named after the solution.</summary>
internal static class StubDataFolder
{
    public static string Resolve(string? rootPath) =>
        rootPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingQuestionAssistant");
}
