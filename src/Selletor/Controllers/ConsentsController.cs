/*
 * Handles HTTP requests for client consent records: listing, creating, revoking, deleting and
 * producing printable consent documents. The create, revoke and delete actions first ask the
 * permission service whether the caller's numeric user id holds a named permission, and only then
 * change the database. Document generation builds a DOCX for a client through the document
 * generator. It then returns that DOCX directly or passes it through the conversion service to
 * produce a PDF.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;
using Ixdezo.Api.Selletor.DTOs;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace Ixdezo.Api.Selletor.Controllers;

[ApiController]
[Route("api/selletor/consents")]
[Authorize]
public class ConsentsController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly PermissionService _permissionService;
    private readonly DocumentGeneratorService _docGen;
    private readonly IxdezoConversionService _conv;
    private const string DocxMime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    public ConsentsController(SelletorDbContext db, PermissionService permissionService, DocumentGeneratorService docGen, IxdezoConversionService conv)
    {
        _db = db;
        _permissionService = permissionService;
        _docGen = docGen;
        _conv = conv;
    }

    /// <summary>
    /// A missing or non-numeric name-identifier claim yields 0, and that 0 is what the permission
    /// checks and CreatedByUserId receive.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] Guid? clientId)
    {
        var query = _db.Consents.AsQueryable();
        if (clientId.HasValue)
            query = query.Where(c => c.ClientId == clientId.Value);

        // Without clientId every consent is returned; either way the newest ConsentDate comes
        // first.
        var list = await query.OrderByDescending(c => c.ConsentDate).ToListAsync();
        return Ok(list);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateConsentRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "create_contracts")) return Forbid();

        // Method falls back to "PaperSigned" when the request omits it; other fields such as
        // IsActive and ConsentDate keep whatever the model initialises them to.
        var consent = new Consent
        {
            ClientId = req.ClientId,
            ConsentType = req.ConsentType,
            Method = req.Method ?? "PaperSigned",
            CreatedByUserId = UserId
        };

        _db.Consents.Add(consent);
        await _db.SaveChangesAsync();
        return Ok(consent);
    }

    [HttpPut("{id}/revoke")]
    public async Task<IActionResult> Revoke(Guid id, [FromBody] string reason)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "edit_contracts")) return Forbid();

        var consent = await _db.Consents.FindAsync(id);
        if (consent == null) return NotFound();

        // Revocation keeps the row and marks it inactive with a UTC timestamp, whereas Delete
        // removes the row entirely.
        consent.IsActive = false;
        consent.RevokedAt = DateTime.UtcNow;
        consent.RevokeReason = reason;

        await _db.SaveChangesAsync();
        return Ok(consent);
    }
    
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "edit_contracts")) return Forbid();
        var consent = await _db.Consents.FindAsync(id);
        if (consent == null) return NotFound();
        _db.Consents.Remove(consent);
        await _db.SaveChangesAsync();
        return NoContent();
    }

    [HttpGet("{clientId}/generate")]
    public async Task<IActionResult> Generate(Guid clientId, [FromQuery] string type, [FromQuery] string? format) // format: pdf or docx
    {
        var client = await _db.Clients.FindAsync(clientId);
        if (client == null) return NotFound();
        
        byte[] data;
        string name;

        // Matching is case-insensitive, so "ids2" selects IDS2; a missing type becomes null and
        // falls to the 400 branch.
        switch (type?.ToUpper())
        {
            case "CONSENT":
                data = await _docGen.GenerateConsent(client);
                name = "Согласие_ПД";
                break;
            case "IDS":
                data = await _docGen.GenerateIds(client);
                name = "ИДС";
                break;
            case "IDS2":
                data = await _docGen.GenerateIds2(client);
                name = "ИДС-2";
                break;
             case "PHOTO_VIDEO":
                data = await _docGen.GeneratePhotoVideo(client);
                name = "Согласие_ФотоВидео";
                break;
            case "ESIGN":
                data = await _docGen.GenerateEsign(client);
                name = "Согласие_ЭП";
                break;
            default:
                return BadRequest("Unknown consent type");
        }

        // A null LastName leaves the file name starting with an underscore.
        var surname = client.LastName ?? "";
        // The date uses server local time as day, month and four-digit year with no separators, so
        // a consent for surname Ivanov becomes Ivanov_Согласие_ПД_ plus eight digits.
        var fileName = $"{surname}_{name}_{DateTime.Now:ddMMyyyy}";

        // Only "docx" returns the raw document; any other format value, including null, goes to
        // PDF conversion.
        if (string.Equals(format, "docx", StringComparison.OrdinalIgnoreCase))
        {
            return File(data, DocxMime, fileName + ".docx");
        }
        
        try 
        {
            var pdfData = await _conv.ConvertAsync(data, "docx", "pdf");
            return File(pdfData, "application/pdf", fileName + ".pdf");
        }
        catch(Exception ex)
        {
            // The conversion exception's message is returned to the caller inside a JSON error
            // body.
            return StatusCode(500, new { error = "PDF generation failed: " + ex.Message });
        }
    }
}
