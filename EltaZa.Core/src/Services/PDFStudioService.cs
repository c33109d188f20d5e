/*
 * Reads, merges, reorders and splits PDFs with PdfSharpCore. Source documents are opened in Import
 * mode so their pages can be added to a new PdfDocument, which is then saved to the output path.
 * Each method that saves throws InvalidOperationException rather than write a PDF with no pages.
 */
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace EltaZa.Core.Services;

public sealed class PDFStudioService
{
    public static readonly PDFStudioService Shared = new();

    public int GetPageCount(string pdfPath)
    {
        using var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.InformationOnly);
        return doc.PageCount;
    }

    public void MergePdfs(IEnumerable<string> sourcePaths, string outputPath)
    {
        using var output = new PdfDocument();
        foreach (var path in sourcePaths)
        {
            // Missing source paths are skipped silently, and only the case where no file
            // contributed a page raises an error.
            if (!File.Exists(path)) continue;
            using var input = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            for (var i = 0; i < input.PageCount; i++)
            {
                output.AddPage(input.Pages[i], AnnotationCopyingType.ShallowCopy);
            }
        }

        if (output.PageCount == 0)
            throw new InvalidOperationException("No valid PDF pages found to merge.");

        output.Save(outputPath);
    }

    public void SaveReorderedPdf(string sourcePath, IReadOnlyList<int> orderedZeroBasedIndices, string outputPath)
    {
        using var original = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
        using var reordered = new PdfDocument();
        // Indices outside the page range are dropped. A repeated index copies that page again.
        foreach (var index in orderedZeroBasedIndices)
        {
            if (index >= 0 && index < original.PageCount)
                reordered.AddPage(original.Pages[index], AnnotationCopyingType.ShallowCopy);
        }

        if (reordered.PageCount == 0)
            throw new InvalidOperationException("Resulting PDF has no pages.");

        reordered.Save(outputPath);
    }

    public List<string> SplitPdf(string sourcePath, string outputDirectory, int chunkInterval = 1)
    {
        if (chunkInterval < 1) chunkInterval = 1;

        Directory.CreateDirectory(outputDirectory);

        using var source = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
        if (source.PageCount == 0)
            throw new InvalidOperationException("Source PDF is empty or invalid.");

        var results = new List<string>();
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        var totalPages = source.PageCount;
        var chunkNumber = 1;

        var currentDoc = new PdfDocument();
        try
        {
            for (var i = 0; i < totalPages; i++)
            {
                currentDoc.AddPage(source.Pages[i], AnnotationCopyingType.ShallowCopy);

                // A chunk is written every chunkInterval pages, and the remainder is written at
                // the end. With 7 pages and an interval of 3, the files cover pp1-3, pp4-6 and
                // pp7-7.
                if ((i + 1) % chunkInterval == 0 || i + 1 == totalPages)
                {
                    string fileName = chunkInterval == 1
                        ? $"{baseName}_Page_{(i + 1):D3}.pdf"
                        : $"{baseName}_Part_{chunkNumber:D2}_pp{i - currentDoc.PageCount + 2}-{i + 1}.pdf";

                    var outputPath = Path.Combine(outputDirectory, fileName);
                    currentDoc.Save(outputPath);
                    results.Add(outputPath);

                    // Each saved chunk is disposed and replaced. The finally block disposes the
                    // last replacement, or the open document if an exception occurs.
                    currentDoc.Dispose();
                    currentDoc = new PdfDocument();
                    chunkNumber++;
                }
            }
        }
        finally
        {
            currentDoc.Dispose();
        }

        return results;
    }
}
