namespace MeetingQuestionAssistant.App.Services;

internal static class RecoveryStringExtensions
{
    /// <summary>
    /// Whitespace-only text also counts as empty, so blank error messages get the fallback.
    /// </summary>
    public static string DefaultIfEmpty(this string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
