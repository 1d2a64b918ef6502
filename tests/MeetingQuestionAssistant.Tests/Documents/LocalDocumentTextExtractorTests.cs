/*
 * Checks that LocalDocumentTextExtractor reads the text of Word .docx and PDF files from a path.
 * When it cannot read a file, it reports failure through its result instead of throwing. Each test
 * instance works in its own temporary folder, which Dispose deletes. WriteDocx and WritePdf build
 * small real documents there with the OpenXml SDK and PdfPig's document builder.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeetingQuestionAssistant.Infrastructure.Documents;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Documents;

public sealed class LocalDocumentTextExtractorTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory returns a new uniquely named folder that starts with the given
    /// prefix.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("document-extractor-").FullName;
    private readonly LocalDocumentTextExtractor _extractor = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task ExtractAsync_ReadsEveryParagraphOfADocx()
    {
        var path = WriteDocx("resume.docx", "Senior engineer at Contoso", "Led the billing migration");

        var result = await _extractor.ExtractAsync(path);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal("resume.docx", result.FileName);
        // Paragraphs are joined with Environment.NewLine and nothing follows the last one.
        Assert.Equal($"Senior engineer at Contoso{Environment.NewLine}Led the billing migration", result.Text);
    }

    [Fact]
    public async Task ExtractAsync_ReadsEveryPageOfAPdfInOrder_WhateverTheExtensionCase()
    {
        // The upper-case ".PDF" extension must still be recognised.
        var path = WritePdf("job.PDF", "Backend role in Oslo", "Requires distributed systems");

        var result = await _extractor.ExtractAsync(path);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal("job.PDF", result.FileName);
        // Only the positions are compared, not the whole text, so whatever the extractor puts
        // between pages does not affect the test.
        var first = result.Text.IndexOf("Backend role in Oslo", StringComparison.Ordinal);
        var second = result.Text.IndexOf("Requires distributed systems", StringComparison.Ordinal);
        Assert.True(first >= 0 && second > first, result.Text);
    }

    [Theory]
    [InlineData("missing.pdf")]
    [InlineData("notes.txt")]
    [InlineData("blank.pdf")]
    [InlineData("broken.pdf")]
    public async Task ExtractAsync_ReportsFailureWithAMessageInsteadOfThrowing(string fileName)
    {
        var path = Path.Combine(_folder, fileName);
        // missing.pdf is never created, notes.txt has an unsupported extension, blank.pdf is a
        // valid PDF with one empty page, and broken.pdf has a PDF name but plain-text content.
        if (fileName == "blank.pdf")
            WritePdf(fileName);
        else if (fileName != "missing.pdf")
            File.WriteAllText(path, "plain words that are not a document");

        var result = await _extractor.ExtractAsync(path);

        Assert.False(result.IsSuccess, fileName);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage), fileName);
        // On failure Text is an empty string, never null.
        Assert.Equal(string.Empty, result.Text);
    }

    private string WriteDocx(string fileName, params string[] paragraphs)
    {
        var path = Path.Combine(_folder, fileName);
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        document.AddMainDocumentPart().Document = new Document(new Body(
            paragraphs.Select(text => new Paragraph(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve })))));
        return path;
    }

    private string WritePdf(string fileName, params string[] pageTexts)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // With no texts one empty page is still added, which gives the blank.pdf case a
        // well-formed PDF with no text.
        if (pageTexts.Length == 0)
        {
            builder.AddPage(PageSize.A4);
        }

        foreach (var text in pageTexts)
        {
            // Each text gets its own A4 page in 12-point Helvetica at (50, 700), so page order
            // equals argument order.
            builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
        }

        var path = Path.Combine(_folder, fileName);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }
}
