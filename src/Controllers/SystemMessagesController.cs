/*
 * Serves CRUD endpoints for system announcements stored through the EF Core context. Anyone may
 * read the published list, while every write and the full listing require the superadmin role.
 * Mutating actions load a message by id, change flags and timestamps in memory, then persist with
 * SaveChangesAsync and echo the same field set back. PublishedAt is stamped when a message becomes
 * published, and unpublishing never clears it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Route("api/system-messages")]
[Authorize]
public class SystemMessagesController : ControllerBase
{
    private readonly AppDbContext _context;

    public SystemMessagesController(AppDbContext context)
    {
        _context = context;
    }

    // GET /api/system-messages/active - доступно всем
    // Сначала закрепленные, потом по дате публикации (новые первые)
    [HttpGet("active")]
    [AllowAnonymous]
    public async Task<ActionResult<IEnumerable<object>>> GetActive()
    {
        // Read-only query without change tracking; drafts are filtered out. Sorting a bool
        // descending puts pinned (true) rows first. The projection leaves out the author and
        // IsPublished.
        var messages = await _context.SystemMessages
            .AsNoTracking()
            .Where(m => m.IsPublished)
            .OrderByDescending(m => m.IsPinned)
            .ThenByDescending(m => m.PublishedAt)
            .Select(m => new
            {
                m.Id,
                m.Title,
                m.Content,
                m.IsPinned,
                m.PublishedAt,
                m.UpdatedAt
            })
            .ToListAsync();

        return Ok(messages);
    }

    // GET /api/system-messages - только для superadmin (все сообщения)
    [Authorize(Roles = "superadmin")]
    [HttpGet]
    public async Task<ActionResult<IEnumerable<object>>> GetAll()
    {
        // Unlike GetActive, this lists drafts too and orders the unpinned rows by last edit rather
        // than publish time. AuthorName is null when the message has no linked author.
        var messages = await _context.SystemMessages
            .AsNoTracking()
            .OrderByDescending(m => m.IsPinned)
            .ThenByDescending(m => m.UpdatedAt)
            .Select(m => new
            {
                m.Id,
                m.Title,
                m.Content,
                m.IsPublished,
                m.IsPinned,
                m.CreatedAt,
                m.UpdatedAt,
                m.PublishedAt,
                AuthorName = m.Author != null ? m.Author.FullName : null
            })
            .ToListAsync();

        return Ok(messages);
    }

    // POST /api/system-messages
    [Authorize(Roles = "superadmin")]
    [HttpPost]
    public async Task<ActionResult<object>> Create([FromBody] CreateSystemMessageDto dto)
    {
        // Whitespace-only values are rejected here, and the stored values are trimmed.
        if (string.IsNullOrWhiteSpace(dto.Title))
            return BadRequest("Заголовок обязателен");

        if (string.IsNullOrWhiteSpace(dto.Content))
            return BadRequest("Текст сообщения обязателен");

        // Null when the caller's identifier claim is missing or not an integer, so the message is
        // then saved without an author.
        var userId = GetUserId();
        // PublishedAt stays null for drafts; CreatedAt and UpdatedAt come from two separate clock
        // reads.
        var msg = new SystemMessage
        {
            Title = dto.Title.Trim(),
            Content = dto.Content.Trim(),
            IsPublished = dto.IsPublished,
            IsPinned = dto.IsPinned,
            AuthorUserId = userId,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            PublishedAt = dto.IsPublished ? DateTime.UtcNow : null
        };

        _context.SystemMessages.Add(msg);
        await _context.SaveChangesAsync();

        return Ok(new { msg.Id, msg.Title, msg.Content, msg.IsPublished, msg.IsPinned, msg.CreatedAt, msg.UpdatedAt, msg.PublishedAt });
    }

    // PUT /api/system-messages/{id}
    [Authorize(Roles = "superadmin")]
    [HttpPut("{id}")]
    public async Task<ActionResult<object>> Update(int id, [FromBody] UpdateSystemMessageDto dto)
    {
        // The lookup runs before body validation, so an unknown id gets 404 even when the body is
        // invalid.
        var msg = await _context.SystemMessages.FindAsync(id);
        if (msg == null)
            return NotFound("Сообщение не найдено");

        if (string.IsNullOrWhiteSpace(dto.Title))
            return BadRequest("Заголовок обязателен");

        if (string.IsNullOrWhiteSpace(dto.Content))
            return BadRequest("Текст сообщения обязателен");

        msg.Title = dto.Title.Trim();
        msg.Content = dto.Content.Trim();
        msg.IsPinned = dto.IsPinned;
        
        // Если переводится в опубликованное, устанавливаем PublishedAt
        if (dto.IsPublished && !msg.IsPublished)
        {
            msg.PublishedAt = DateTime.UtcNow;
        }
        // Assigned only after the check above, which needs the old value. Example: published, then
        // updated with IsPublished false, then true again gets a fresh PublishedAt; staying
        // published keeps the original one.
        msg.IsPublished = dto.IsPublished;
        msg.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        return Ok(new { msg.Id, msg.Title, msg.Content, msg.IsPublished, msg.IsPinned, msg.CreatedAt, msg.UpdatedAt, msg.PublishedAt });
    }

    // DELETE /api/system-messages/{id}
    [Authorize(Roles = "superadmin")]
    [HttpDelete("{id}")]
    public async Task<ActionResult> Delete(int id)
    {
        // Hard delete: the row is removed, not flagged, and the response is 204 with no body.
        var msg = await _context.SystemMessages.FindAsync(id);
        if (msg == null)
            return NotFound("Сообщение не найдено");

        _context.SystemMessages.Remove(msg);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    // PATCH /api/system-messages/{id}/publish
    [Authorize(Roles = "superadmin")]
    [HttpPatch("{id}/publish")]
    public async Task<ActionResult<object>> Publish(int id)
    {
        var msg = await _context.SystemMessages.FindAsync(id);
        if (msg == null)
            return NotFound("Сообщение не найдено");

        // PublishedAt is overwritten even if the message was already published, so republishing
        // moves it up among unpinned messages in GetActive.
        msg.IsPublished = true;
        msg.PublishedAt = DateTime.UtcNow;
        msg.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        return Ok(new { msg.Id, msg.Title, msg.Content, msg.IsPublished, msg.IsPinned, msg.CreatedAt, msg.UpdatedAt, msg.PublishedAt });
    }

    // PATCH /api/system-messages/{id}/unpublish
    [Authorize(Roles = "superadmin")]
    [HttpPatch("{id}/unpublish")]
    public async Task<ActionResult<object>> Unpublish(int id)
    {
        var msg = await _context.SystemMessages.FindAsync(id);
        if (msg == null)
            return NotFound("Сообщение не найдено");

        // PublishedAt is kept, so a later Update with IsPublished true will stamp a new time,
        // while Publish always does.
        msg.IsPublished = false;
        msg.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        return Ok(new { msg.Id, msg.Title, msg.Content, msg.IsPublished, msg.IsPinned, msg.CreatedAt, msg.UpdatedAt, msg.PublishedAt });
    }

    // PATCH /api/system-messages/{id}/pin
    [Authorize(Roles = "superadmin")]
    [HttpPatch("{id}/pin")]
    public async Task<ActionResult<object>> TogglePin(int id)
    {
        var msg = await _context.SystemMessages.FindAsync(id);
        if (msg == null)
            return NotFound("Сообщение не найдено");

        // A toggle rather than a set, so two calls restore the original state and a retried
        // request flips it back.
        msg.IsPinned = !msg.IsPinned;
        msg.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        return Ok(new { msg.Id, msg.Title, msg.Content, msg.IsPublished, msg.IsPinned, msg.CreatedAt, msg.UpdatedAt, msg.PublishedAt });
    }

    /// <summary>
    /// Reads the NameIdentifier claim of the authenticated user; a missing claim or a non-numeric
    /// value both yield null instead of throwing.
    /// </summary>
    private int? GetUserId()
    {
        var claim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (int.TryParse(claim, out var id)) return id;
        return null;
    }
}
