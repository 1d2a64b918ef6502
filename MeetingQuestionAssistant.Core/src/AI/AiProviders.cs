/*
 * Contracts the engine uses for AI: streaming answers, analysing transcripts for questions,
 * extracting context candidates from imported text or guided onboarding answers, and matching
 * questions to prepared answers. Configuration is a separate interface for each capability, all
 * taking AnswerProviderConfiguration, so a provider can be used without supporting
 * reconfiguration.
 */
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Abstractions;

/// <summary>Yields non-empty text deltas; throws when the provider cannot answer.</summary>
public interface IAnswerGenerationProvider
{
    /// <summary>
    /// The chunks are deltas, so joining their Text in order gives the whole answer.
    /// </summary>
    IAsyncEnumerable<AnswerStreamChunk> StreamAnswerAsync(AnswerGenerationRequest request, CancellationToken cancellationToken);
}

public interface IConfigurableAnswerGenerationProvider
{
    /// <summary>
    /// RefreshDiagnosticsAsync reads HasApiKey from here to decide whether AI answers are available
    /// or only prepared ones.
    /// </summary>
    AnswerProviderConfiguration CurrentConfiguration { get; }

    void Configure(AnswerProviderConfiguration configuration);
}

public interface IQuestionAnalysisProvider
{
    Task<QuestionAnalysisResult> AnalyzeAsync(QuestionAnalysisRequest request, CancellationToken cancellationToken = default);
}

public interface IConfigurableQuestionAnalysisProvider
{
    void Configure(AnswerProviderConfiguration configuration);
}

public interface IContextCandidateExtractionProvider
{
    Task<ContextExtractionProviderResult> ExtractAsync(ContextImportRequest request, CancellationToken cancellationToken = default);
}

public interface IGuidedOnboardingCandidateExtractionProvider
{
    Task<ContextExtractionProviderResult> ExtractGuidedOnboardingAsync(GuidedOnboardingExtractionRequest request, CancellationToken cancellationToken = default);
}

public interface IConfigurableContextCandidateExtractionProvider
{
    AnswerProviderConfiguration CurrentConfiguration { get; }

    void Configure(AnswerProviderConfiguration configuration);
}

/// <summary>Decides whether a question asks the same as one of a shortlist of prepared answers.</summary>
public interface IPreparedAnswerSemanticMatcher
{
    Task<PreparedAnswerSemanticDecision> MatchAsync(PreparedAnswerSemanticRequest request, CancellationToken cancellationToken = default);
}

public interface IConfigurablePreparedAnswerSemanticMatcher
{
    void Configure(AnswerProviderConfiguration configuration);
}

public interface IPreparedAnswerSemanticMatcherDiagnostics
{
    /// <summary>
    /// Lets diagnostics name the model used for matching.
    /// </summary>
    string ModelName { get; }
}
