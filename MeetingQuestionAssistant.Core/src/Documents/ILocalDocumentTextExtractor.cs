using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.Core.Abstractions;

/// <summary>Reads the text of a local PDF or DOCX file; failures come back as a result, never as exceptions.</summary>
public interface ILocalDocumentTextExtractor
{
    Task<DocumentTextExtractionResult> ExtractAsync(string filePath, CancellationToken cancellationToken = default);
}
