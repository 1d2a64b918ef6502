/*
 * Result of reading a document's text. Each of the two factories fills either the text or the
 * error message and leaves the other empty.
 */
namespace MeetingQuestionAssistant.Core.Models;

/// <summary>FileName is the display name without its folder.</summary>
public sealed record DocumentTextExtractionResult(bool IsSuccess, string Text, string FileName, string ErrorMessage)
{
    public static DocumentTextExtractionResult Success(string fileName, string text) => new(true, text, fileName, string.Empty);

    public static DocumentTextExtractionResult Failure(string fileName, string errorMessage) => new(false, string.Empty, fileName, errorMessage);
}
