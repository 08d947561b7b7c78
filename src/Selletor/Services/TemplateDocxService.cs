/*
 * Resolves a template name to DOCX bytes. Any HTML source, stored or on disk, is converted through
 * DocxHtmlConverter.HtmlToDocx, while stored DOCX bytes are returned as they are.
 */
using Ixdezo.Api.Selletor.Data;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>
/// DOCX шаблона документа: из БД (DocumentTemplates: HTML из Content, иначе DocxData),
/// иначе встроенный HTML-шаблон Templates/{fileName}. Одиночка — БД через отдельную область.
/// </summary>
public class TemplateDocxService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public TemplateDocxService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<byte[]> GetTemplateDocxAsync(string fileName, CancellationToken ct = default)
    {
        // A short-lived scope yields the scoped SelletorDbContext for this call only, and it is
        // disposed before the disk fallback runs.
        using (var scope = _scopeFactory.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SelletorDbContext>();
            var tpl = await db.DocumentTemplates.FindAsync(new object[] { fileName }, ct);
            // Non-blank HTML Content takes precedence over DocxData. A row whose Content is blank
            // and whose DocxData is null or empty falls through to the file, as does a missing
            // row.
            if (!string.IsNullOrWhiteSpace(tpl?.Content)) return DocxHtmlConverter.HtmlToDocx(tpl.Content);
            if (tpl?.DocxData is { Length: > 0 }) return tpl.DocxData;
        }

        // Path.GetFileName keeps only the last segment, so "../forms/act.html" is read as
        // Templates/act.html under the current working directory.
        var path = Path.Combine(Directory.GetCurrentDirectory(), "Templates", Path.GetFileName(fileName));
        // Neither the database nor the Templates folder has the template, so the call fails with
        // FileNotFoundException.
        if (!File.Exists(path)) throw new FileNotFoundException($"Шаблон не найден: {fileName}", fileName);
        return DocxHtmlConverter.HtmlToDocx(await File.ReadAllTextAsync(path, ct));
    }
}
