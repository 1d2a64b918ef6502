namespace MeetingQuestionAssistant.Core.Models;

public enum PreparedAnswerMatchMethod
{
    None,
    ExactNormalizedQuestion,
    NormalizedAlternate,
    Lexical,
    MeaningBased
}

public enum PreparedAnswerMatchPurpose
{
    Live,
    Test
}

/// <summary>Who stopped a meaning-based check before the provider answered.</summary>
public enum PreparedAnswerSemanticCancellationSource
{
    None,
    Timeout,
    Caller
}
