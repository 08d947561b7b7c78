/*
 * Concatenates PDF byte arrays into one PDF, appending every page of each input in the order given
 * and skipping null or empty entries.
 */
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace Ixdezo.Api.Selletor.Services;

public static class PdfMerger
{
    /// <summary>Объединяет PDF-документы одного контракта в один PDF без потери страниц.</summary>
    public static byte[] Merge(IEnumerable<byte[]> pdfDocuments)
    {
        using var output = new PdfDocument();

        foreach (var bytes in pdfDocuments)
        {
            if (bytes == null || bytes.Length == 0) continue;

            using var input = new MemoryStream(bytes);
            // Import mode is what lets this document's pages be added to another document.
            using var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);

            for (var i = 0; i < source.PageCount; i++)
            {
                output.AddPage(source.Pages[i], AnnotationCopyingType.ShallowCopy);
            }
        }

        using var result = new MemoryStream();
        // Passing false keeps the stream open so that ToArray can still read it.
        output.Save(result, false);
        return result.ToArray();
    }
}
