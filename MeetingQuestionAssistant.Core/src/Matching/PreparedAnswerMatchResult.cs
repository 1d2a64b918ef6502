namespace MeetingQuestionAssistant.Core.Models;

/// <summary>
/// One prepared-answer decision with the diagnostics of how it was reached. Confidence is the
/// provider's when it was consulted, otherwise the local score.
/// </summary>
public sealed record PreparedAnswerMatchResult
{
    public bool IsMatch { get; init; }
    public PreparedAnswerMatchMethod MatchMethod { get; init; }
    public string PreparedAnswerId { get; init; } = string.Empty;
    public string CanonicalQuestion { get; init; } = string.Empty;
    public string MatchedPhrase { get; init; } = string.Empty;
    public string ExactAnswer { get; init; } = string.Empty;
    public double Confidence { get; init; }
    public double RunnerUpConfidence { get; init; }
    public double RunnerUpMargin => Confidence - RunnerUpConfidence;
    public string ProviderAssessment { get; init; } = string.Empty;
    public string ProviderMatchedCanonicalQuestion { get; init; } = string.Empty;
    public string FinalDecision { get; init; } = string.Empty;
    /// <summary>The check that turned a provider answer down; empty when none did.</summary>
    public string RejectionGate { get; init; } = string.Empty;
    public string ReasonCode { get; init; } = string.Empty;
    public string SafeReason { get; init; } = string.Empty;
    public TimeSpan? ConfiguredSemanticTimeout { get; init; }
    public double TotalDurationMs { get; init; }
    public string SemanticModel { get; init; } = string.Empty;
    public int ShortlistSize { get; init; }
    public int SemanticRequestAttempt { get; init; }
    public PreparedAnswerSemanticCancellationSource CancellationSource { get; init; }
    public bool ProviderRequestStarted { get; init; }
    public bool ProviderRequestCompleted { get; init; }
    public bool SemanticCallUsed => ProviderRequestStarted;
}
