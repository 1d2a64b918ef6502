/*
 * Extracts plain text from a local PDF or DOCX on a thread-pool task. It reports the outcome as a
 * success or failure result rather than throwing, except when extraction is cancelled. PDF pages
 * are read in content order and joined by blank lines; DOCX paragraphs are joined one per line.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace MeetingQuestionAssistant.Infrastructure.Documents;

/// <summary>Reads PDF (PdfPig) and DOCX (Open XML) text on the local machine, with no network call.</summary>
public sealed class LocalDocumentTextExtractor : ILocalDocumentTextExtractor
{
    /// <summary>
    /// A token that is already cancelled stops the work from starting; after that, only the PDF
    /// page loop checks it.
    /// </summary>
    public Task<DocumentTextExtractionResult> ExtractAsync(string filePath, CancellationToken cancellationToken = default) =>
        Task.Run(() => Extract(filePath, cancellationToken), cancellationToken);

    private static DocumentTextExtractionResult Extract(string filePath, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(filePath ?? string.Empty);
        // File.Exists is false for a null or empty path, so those inputs get this failure too.
        if (!File.Exists(filePath))
        {
            return DocumentTextExtractionResult.Failure(fileName, "The selected file could not be found.");
        }

        // Extension matching ignores case, so report.PDF is accepted; the file's content is not
        // checked against its extension before reading.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension is not (".pdf" or ".docx"))
        {
            return DocumentTextExtractionResult.Failure(fileName, $"{fileName} is not a PDF or DOCX file.");
        }

        string text;
        try
        {
            text = extension == ".pdf" ? ReadPdf(filePath, cancellationToken) : ReadDocx(filePath);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any read or parse error becomes a failure message that names the file; only
            // cancellation escapes to the caller.
            return DocumentTextExtractionResult.Failure(fileName, $"{fileName} could not be read: {exception.Message}");
        }

        return string.IsNullOrWhiteSpace(text)
            ? DocumentTextExtractionResult.Failure(fileName, $"No text was found in {fileName}.")
            : DocumentTextExtractionResult.Success(fileName, text.Trim());
    }

    private static string ReadPdf(string filePath, CancellationToken cancellationToken)
    {
        using var document = PdfDocument.Open(filePath);
        var pages = new List<string>();
        foreach (var page in document.GetPages())
        {
            cancellationToken.ThrowIfCancellationRequested();
            pages.Add(ContentOrderTextExtractor.GetText(page).Trim());
        }

        // Pages that are empty after trimming are dropped, so they leave no extra blank gaps.
        return string.Join(Environment.NewLine + Environment.NewLine, pages.Where(page => page.Length > 0));
    }

    private static string ReadDocx(string filePath)
    {
        using var document = WordprocessingDocument.Open(filePath, isEditable: false);
        // A package with no main part or no body yields empty text, which Extract then reports as
        // "no text found".
        var body = document.MainDocumentPart?.Document?.Body;
        return body is null
            ? string.Empty
            : string.Join(Environment.NewLine, body.Descendants<Paragraph>().Select(paragraph => paragraph.InnerText));
    }
}
