namespace MeetingQuestionAssistant.Core.Models;

public sealed record AnswerProviderConfiguration(string Provider, string Model, string ApiKey, string Endpoint)
{
    public bool HasApiKey => !string.IsNullOrWhiteSpace(ApiKey);
}

/// <summary>How far a turn can be trusted as what was really said.</summary>
public enum TruthStrength
{
    ActualUserSpeech,
    RemoteContext,
    AssistantSuggestion
}

/// <summary>A null Source marks an earlier assistant suggestion rather than speech.</summary>
public sealed record ConversationTurn(AudioSource? Source, TruthStrength TruthStrength, string Text);

public sealed record PersonalContextSnippet(string Category, string Title, string Content);

/// <summary>AnswerLengthPreference is "Concise", "Standard" or "Detailed"; anything else means Standard.</summary>
public sealed record AnswerGenerationRequest(
    string QuestionText,
    string? OriginalInterviewerText,
    IReadOnlyList<string> RequestedSubtopics,
    QuestionKind QuestionKind,
    string? LinkedQuestionText,
    string MeetingProfileName,
    string? MeetingProfileDescription,
    string? AnswerLengthPreference,
    string? AnswerStylePreferences,
    IReadOnlyList<PersonalContextSnippet> PersonalContext,
    IReadOnlyList<ConversationTurn> ActualUserSpeech,
    IReadOnlyList<ConversationTurn> RemoteAudioContext,
    IReadOnlyList<ConversationTurn> AssistantSuggestions);

public sealed record AnswerStreamChunk(string Text);

public enum QuestionContextHint
{
    Unknown,
    Standalone,
    FollowUp
}

public sealed record QuestionAnalysisRequest(string CurrentTranscript, IReadOnlyList<ConversationTurn> RecentContext);

public sealed record QuestionAnalysisResult(
    bool ContainsActionableQuestion,
    string NormalizedQuestion,
    IReadOnlyList<string> RequestedSubtopics,
    QuestionContextHint ContextHint,
    double Confidence,
    string Reason,
    string Evidence)
{
    /// <summary>False when the analyzer could not give an answer; Reason then says why.</summary>
    public bool IsSuccess { get; init; } = true;

    public static QuestionAnalysisResult Failure(string message) =>
        new(false, string.Empty, [], QuestionContextHint.Unknown, 0, message, string.Empty) { IsSuccess = false };
}
