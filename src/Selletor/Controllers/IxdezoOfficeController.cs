/*
 * Lets the embedded editor load a template as HTML and save edited HTML back as DOCX. Open fetches
 * the bytes through TemplateDocxService and converts them. Save converts first, then inserts or
 * updates the DocumentTemplates row keyed by file name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

/// <summary>
/// API для работы с DOCX-шаблонами во встроенном редакторе Ixdezo Office.
/// Шаблоны лежат как DOCX-блоб в DocumentTemplate.DocxData.
/// При открытии DocxHtmlConverter отдаёт редактору HTML.
/// </summary>
[ApiController]
[Route("api/selletor/ixdezo-office")]
[Authorize]
public class IxdezoOfficeController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly TemplateDocxService _templateDocx;
    private readonly PermissionService _permissionService;

    public IxdezoOfficeController(SelletorDbContext db, TemplateDocxService templateDocx, PermissionService permissionService)
    {
        _db = db;
        _templateDocx = templateDocx;
        _permissionService = permissionService;
    }

    /// <summary>
    /// A missing or non-numeric claim yields 0 for the permission check.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    /// <summary>Открыть шаблон: DOCX -> HTML для редактора</summary>
    [HttpGet("open")]
    public async Task<IActionResult> Open([FromQuery] string fileName)
    {
        // Opening needs only authentication, not manage_refs.
        if (string.IsNullOrWhiteSpace(fileName))
            return BadRequest(new { message = "Не указан файл шаблона" });

        byte[] docxBytes;
        try
        {
            // Only a missing template maps to 404; other exceptions from the service propagate.
            docxBytes = await _templateDocx.GetTemplateDocxAsync(fileName);
        }
        catch (FileNotFoundException)
        {
            return NotFound(new { message = "Шаблон не найден" });
        }

        string html;
        try
        {
            using var stream = new MemoryStream(docxBytes);
            // Conversion failures are written to the console and returned as a generic 500 without
            // details.
            html = DocxHtmlConverter.DocxToHtml(stream);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[IxdezoOffice] DocxToHtml failed for {fileName}: {ex.Message}");
            return StatusCode(500, new { message = "Не удалось прочитать документ" });
        }

        return Ok(new { fileName, html });
    }

    /// <summary>Сохранить шаблон: HTML из редактора -> DOCX -> DocumentTemplate.DocxData</summary>
    [HttpPost("save")]
    public async Task<IActionResult> Save([FromBody] SaveRequest request)
    {
        // The permission is checked before the body is validated, so a caller without it gets 403
        // even with an empty request.
        if (!await _permissionService.HasPermissionAsync(UserId, "manage_refs")) return Forbid();
        // The null-conditional also covers a missing body.
        if (string.IsNullOrWhiteSpace(request?.FileName))
            return BadRequest(new { message = "Не указан файл шаблона" });
        if (string.IsNullOrWhiteSpace(request.Html))
            return BadRequest(new { message = "Пустое содержимое" });

        byte[] docx;
        try
        {
            // Converting before the lookup means a failed conversion leaves the stored template
            // unchanged.
            docx = DocxHtmlConverter.HtmlToDocx(request.Html);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[IxdezoOffice] HtmlToDocx failed for {request.FileName}: {ex.Message}");
            return StatusCode(500, new { message = "Ошибка конвертации документа" });
        }

        // The file name is the lookup key.
        var tpl = await _db.DocumentTemplates.FindAsync(request.FileName);
        if (tpl == null)
        {
            // Both branches set Content to an empty string, so after a save only DocxData holds
            // the template.
            tpl = new DocumentTemplate
            {
                FileName = request.FileName,
                DocxData = docx,
                Content = "",
                UpdatedAt = DateTime.UtcNow
            };
            _db.DocumentTemplates.Add(tpl);
        }
        else
        {
            tpl.DocxData = docx;
            tpl.Content = "";
            tpl.UpdatedAt = DateTime.UtcNow;
        }

        await _db.SaveChangesAsync();
        // UpdatedAt is the server UTC time set above.
        return Ok(new { fileName = request.FileName, message = "Сохранено", updatedAt = tpl.UpdatedAt });
    }

    /// <summary>
    /// The "" defaults mean that absent JSON fields fail the blank checks in Save.
    /// </summary>
    public class SaveRequest
    {
        public string FileName { get; set; } = "";
        public string Html { get; set; } = "";
    }
}
