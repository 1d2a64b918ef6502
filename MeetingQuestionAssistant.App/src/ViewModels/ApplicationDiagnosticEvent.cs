/*
 * Immutable record of one timestamped diagnostic entry with category, severity, stage, summary and
 * details.
 */
namespace MeetingQuestionAssistant.App.ViewModels;

public sealed record ApplicationDiagnosticEvent(
    DateTimeOffset Time,
    string Category,
    string Severity,
    string Stage,
    string Summary,
    string Details);
