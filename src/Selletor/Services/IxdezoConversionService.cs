/*
 * Converts document bytes between formats in memory and returns the result bytes. DOCX to PDF and
 * HTML to DOCX call the converters directly, while HTML to PDF first builds a DOCX from the
 * decoded text and then renders that to PDF. ConvertAsync normalizes both extensions, picks the
 * route, and wraps converter failures in InvalidOperationException, while NotSupportedException
 * passes through for unsupported pairs.
 */
namespace Ixdezo.Api.Selletor.Services;

/// <summary>
/// Конвертация документов:
/// DOCX/HTML → PDF, HTML → DOCX.
/// </summary>
public class IxdezoConversionService
{
    public Task<byte[]> ConvertAsync(byte[] input, string fromExt, string toExt, CancellationToken ct = default)
    {
        // Leading dots are stripped and case is folded, so ".DOCX" becomes "docx". These lines sit
        // outside the try, so a null extension fails here without being wrapped.
        fromExt = fromExt.TrimStart('.').ToLowerInvariant();
        toExt   = toExt.TrimStart('.').ToLowerInvariant();

        try
        {
            switch (fromExt)
            {
                case "docx" when toExt is "pdf":
                    return Task.FromResult(DocxPdfConverter.Convert(new MemoryStream(input)));

                case "html" or "htm" when toExt is "docx":
                    return Task.FromResult(
                        DocxHtmlConverter.HtmlToDocx(System.Text.Encoding.UTF8.GetString(input)));

                case "html" or "htm" when toExt is "pdf":
                    return Task.FromResult(HtmlToPdf(input));

                // Any .doc input is rejected, whatever the target format.
                case "doc":
                    throw new NotSupportedException(
                        "Формат .doc (Word 97-2003) не поддерживается встроенным конвертером. Пересохраните файл как .docx.");

                default:
                    throw new NotSupportedException(
                        $"Конвертация {fromExt} → {toExt} не поддерживается встроенным конвертером.");
            }
        }
        catch (NotSupportedException) { throw; }
        catch (Exception ex)
        {
            // The message carries the normalized pair, and the cause is kept as the inner
            // exception.
            throw new InvalidOperationException($"Ошибка конвертации {fromExt} → {toExt}: {ex.Message}", ex);
        }
    }

    /// <summary>HTML → PDF через HTML → DOCX → PDF. (Без сети; внешнего HTML-движка нет в .NET.)</summary>
    private static byte[] HtmlToPdf(byte[] htmlBytes)
    {
        // The bytes are always read as UTF-8.
        var html = System.Text.Encoding.UTF8.GetString(htmlBytes);
        var docx = DocxHtmlConverter.HtmlToDocx(html);
        using var ms = new MemoryStream(docx);
        return DocxPdfConverter.Convert(ms);
    }
}
