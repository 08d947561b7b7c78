/*
 * Serves legal documents built from Word templates: admins upload or delete one .docx per document
 * type and age variant, and staff then generate a filled copy for a client. Generate picks the
 * child or adult template from the client's birth date, renders it with DocxTemplateRenderer and
 * writes it to the previews folder under a random GUID token. That token is the only link between
 * calls: Download and SaveToCard rebuild the preview path from it, and SaveToCard copies the file
 * into the client documents folder and adds a ClientDocument row. Uploads, deletions and saves to
 * the card also write an AuditLog entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers
{
    /// <summary>
    /// Контроллер юр. документов: ИДС, ИДС-2, ПЭП (согласие на ПЭП).
    /// Workflow: загрузить шаблон (.docx) → генерация по пациенту → скачать / сохранить в карту.
    /// </summary>
    [ApiController]
    [Route("api/legal-docs")]
    [Authorize]
    public class LegalDocsController : ControllerBase
    {
        private readonly AppDbContext _context;
        private readonly PermissionService _perm;

        /// <summary>
        /// All three folders are fixed once, relative to the process working directory when the
        /// type is first used, so starting the app from another directory moves them.
        /// </summary>
        private static readonly string SystemTemplatesDir = Path.Combine(Directory.GetCurrentDirectory(), "templates", "system");
        private static readonly string PreviewsDir = Path.Combine(Directory.GetCurrentDirectory(), "contracts", "previews");
        private static readonly string ClientDocsDir = Path.Combine(Directory.GetCurrentDirectory(), "scans", "clientdocs");

        /// <summary>
        /// Keys are the docType values accepted in routes and DTOs and also the template file name
        /// prefix, as in "ids2_adult.docx"; values are the display labels, also used in the
        /// suggested download name.
        /// </summary>
        public static readonly Dictionary<string, string> DocTypeNames = new()
        {
            ["ids"] = "ИДС",
            ["ids2"] = "ИДС-2",
            ["pep"] = "Соглашение на ПЭП"
        };

        public LegalDocsController(AppDbContext context, PermissionService perm)
        {
            _context = context;
            _perm = perm;
            // Runs on every controller construction; CreateDirectory does nothing when the folder
            // already exists, so this only ensures the folders are present before any file access.
            Directory.CreateDirectory(SystemTemplatesDir);
            Directory.CreateDirectory(PreviewsDir);
            Directory.CreateDirectory(ClientDocsDir);
        }

        // ===== Системные шаблоны (templates/system) =====
        // Управление системными шаблонами (применяются автоматически при генерации по пациенту)
        // Для каждого типа документа — пара вариантов: child (до 18) и adult.

        [HttpGet("templates")]
        public IActionResult GetSystemTemplates()
        {
            // Builds one row per type and variant pair, so with three types it always returns six
            // rows, including missing templates with Exists false and null file name and date.
            var result = new List<object>();
            foreach (var (docType, docName) in DocTypeNames)
            {
                foreach (var variant in new[] { "child", "adult" })
                {
                    var path = Path.Combine(SystemTemplatesDir, $"{docType}_{variant}.docx");
                    bool exists = System.IO.File.Exists(path);
                    result.Add(new
                    {
                        DocType = docType,
                        Variant = variant,
                        Label = docName,
                        VariantLabel = variant == "child" ? "Дети" : "Взрослые",
                        Exists = exists,
                        FileName = exists ? $"{docType}_{variant}.docx" : null,
                        LastModified = exists ? System.IO.File.GetLastWriteTimeUtc(path) : (DateTime?)null
                    });
                }
            }
            return Ok(result);
        }

        [HttpPost("templates/{docType}/{variant}")]
        public async Task<IActionResult> UploadSystemTemplate(string docType, string variant, IFormFile file)
        {
            if (!await _perm.Can(p => p.TemplatesEdit)) return Forbid();
            if (!DocTypeNames.ContainsKey(docType)) return BadRequest("Неизвестный тип документа");
            if (variant != "child" && variant != "adult") return BadRequest("Вариант: child или adult");
            if (file == null || file.Length == 0) return BadRequest("Файл не выбран");
            // Only the extension of the client-supplied name is checked here; the content is
            // written as is.
            if (!file.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) return BadRequest("Допустимы только файлы .docx");

            // The stored name depends only on docType and variant, not on the uploaded file name,
            // and FileMode.Create overwrites any earlier template for the same pair.
            var path = Path.Combine(SystemTemplatesDir, $"{docType}_{variant}.docx");
            await using (var fs = new FileStream(path, FileMode.Create))
            {
                await file.CopyToAsync(fs);
            }
            await Audit("upload_system_template", System.Text.Json.JsonSerializer.Serialize(new { DocType = docType, Variant = variant, FileName = file.FileName }));
            return Ok(new { Message = "Шаблон загружен", DocType = docType, Variant = variant });
        }

        [HttpDelete("templates/{docType}/{variant}")]
        public async Task<IActionResult> DeleteSystemTemplate(string docType, string variant)
        {
            if (!await _perm.Can(p => p.TemplatesEdit)) return Forbid();
            if (!DocTypeNames.ContainsKey(docType)) return BadRequest("Неизвестный тип документа");
            if (variant != "child" && variant != "adult") return BadRequest("Вариант: child или adult");

            var path = Path.Combine(SystemTemplatesDir, $"{docType}_{variant}.docx");
            // A missing template still yields 204 No Content, so repeated deletes succeed; the
            // audit entry is written only when a file was actually removed.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
                await Audit("delete_system_template", System.Text.Json.JsonSerializer.Serialize(new { DocType = docType, Variant = variant }));
            }
            return NoContent();
        }

        // ===== Генерация документов =====

        [HttpPost("generate")]
        public async Task<IActionResult> Generate([FromBody] GenerateLegalDocDto dto)
        {
            if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();

            if (!DocTypeNames.ContainsKey(dto.DocType)) return BadRequest("Неизвестный тип документа");

            // Client, department and signer are each looked up by key and must all exist before
            // rendering, since DocxTemplateRenderer receives all three.
            var client = await _context.Clients.FindAsync(dto.ClientId);
            if (client == null) return BadRequest("Клиент не найден");

            var dept = await _context.Departments.FindAsync(dto.DepartmentId);
            if (dept == null) return BadRequest("Отделение не найдено");

            var signer = await _context.Signers.FindAsync(dto.SignerId);
            if (signer == null) return BadRequest("Подписант не найден");

            // Авто-выбор варианта по возрасту пациента: до 18 → child, иначе adult.
            var variant = IsChild(client.BirthDate) ? "child" : "adult";
            // No fallback to the other variant: if the template for the chosen age group is absent
            // the request fails with a message naming the type and group.
            var templatePath = Path.Combine(SystemTemplatesDir, $"{dto.DocType}_{variant}.docx");
            if (!System.IO.File.Exists(templatePath))
            {
                var vName = variant == "child" ? "дети" : "взрослые";
                return BadRequest($"Шаблон «{DocTypeNames[dto.DocType]}» ({vName}) не загружен. Загрузите его: Шаблоны → Системные шаблоны.");
            }

            // A missing contract number becomes an empty string, so the renderer never gets null
            // here.
            var contractNum = dto.ContractNumber ?? "";

            byte[] docBytes = DocxTemplateRenderer.Render(
                templatePath, client, dept, signer, contractNum, DateTime.UtcNow, dto.ContractDate, null);

            // The "N" format gives 32 hex digits with no dashes, the exact form IsPreviewToken
            // later accepts.
            var token = Guid.NewGuid().ToString("N");
            var docFileName = $"preview_{token}.docx";
            await System.IO.File.WriteAllBytesAsync(Path.Combine(PreviewsDir, docFileName), docBytes);

            return Ok(new
            {
                Token = token,
                DocType = dto.DocType,
                DocName = DocTypeNames[dto.DocType],
                Variant = variant,
                VariantLabel = variant == "child" ? "Дети" : "Взрослые",
                FileName = $"{DocTypeNames[dto.DocType]}_{client.LastName}.docx"
            });
        }

        [HttpGet("{token}/download")]
        public IActionResult Download(string token, [FromQuery] string? name)
        {
            // Rejecting anything but a GUID token means the built path can only name a
            // preview_*.docx file directly inside the previews folder.
            if (!IsPreviewToken(token)) return NotFound("Документ не найден или истёк срок хранения");
            var filePath = Path.Combine(PreviewsDir, $"preview_{token}.docx");
            if (!System.IO.File.Exists(filePath)) return NotFound("Документ не найден или истёк срок хранения");

            var bytes = System.IO.File.ReadAllBytes(filePath);
            // Falls back to a generic name when the caller gives none or only whitespace.
            var downName = !string.IsNullOrWhiteSpace(name) ? name : "Документ.docx";
            return File(bytes,
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                downName);
        }

        [HttpPost("{token}/save-to-card")]
        public async Task<IActionResult> SaveToCard(string token, [FromBody] SaveLegalDocToCardDto dto)
        {
            if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();

            if (!IsPreviewToken(token)) return NotFound("Документ не найден или истёк срок хранения");
            var srcPath = Path.Combine(PreviewsDir, $"preview_{token}.docx");
            if (!System.IO.File.Exists(srcPath)) return NotFound("Документ не найден или истёк срок хранения");

            var client = await _context.Clients.FindAsync(dto.ClientId);
            if (client == null) return BadRequest("Клиент не найден");

            // The card copy gets a fresh GUID name and the preview stays in place, so saving the
            // same token twice creates two separate documents.
            var stored = $"{Guid.NewGuid():N}.docx";
            var dst = Path.Combine(ClientDocsDir, stored);
            System.IO.File.Copy(srcPath, dst);

            var userName = User.FindFirst(ClaimTypes.Name)?.Value ?? "";
            var doc = new Ixdezo.Api.Models.ClientDocument
            {
                ClientId = dto.ClientId,
                Category = "other",
                Subject = "client",
                OriginalFileName = dto.FileName ?? "Документ.docx",
                StoredPath = stored,
                ContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                FileSize = new FileInfo(dst).Length,
                UploadedBy = userName
            };
            _context.ClientDocuments.Add(doc);
            // The document is saved before Audit runs, so doc.Id already holds the key assigned on
            // insert when it is logged and returned.
            await _context.SaveChangesAsync();
            await Audit("save_legal_doc_to_card", System.Text.Json.JsonSerializer.Serialize(new { dto.ClientId, dto.FileName, DocId = doc.Id }));
            return Ok(new { DocumentId = doc.Id, Message = "Документ сохранён в карту пациента" });
        }

        // ---- helpers ----

        private static bool IsPreviewToken(string token)
        {
            // TryParseExact with "N" accepts only 32 hex digits, so dashed, braced or shorter
            // strings fail.
            return !string.IsNullOrEmpty(token) && Guid.TryParseExact(token, "N", out _);
        }

        private static bool IsChild(DateTime? birthDate)
        {
            // A client with no birth date is treated as an adult.
            if (!birthDate.HasValue) return false;
            var today = DateTime.Today;
            var age = today.Year - birthDate.Value.Year;
            // Steps the year difference back by one when this year's birthday is still ahead; for
            // someone whose 18th birthday is tomorrow the difference is 18, the birth date is
            // later than today minus 18 years, so age becomes 17 and the child variant is used.
            if (birthDate.Value.Date > today.AddYears(-age)) age--;
            return age < 18;
        }

        private async Task Audit(string action, string diffJson)
        {
            var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            // A missing or non-numeric NameIdentifier claim leaves the actor null.
            int? userId = int.TryParse(userIdClaim, out var uid) ? uid : null;
            // An id that parses but matches no user is also dropped, so the log never points at a
            // user row that does not exist.
            if (userId.HasValue && !await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value))
                userId = null;

            var log = new AuditLog
            {
                ActorUserId = userId,
                Action = action,
                Entity = "legal_doc",
                DiffJson = diffJson
            };
            _context.AuditLogs.Add(log);
            // Saves on its own, so the audit row is committed separately from any changes the
            // calling action saved before it.
            await _context.SaveChangesAsync();
        }
    }

    // ---- DTOs ----
    public record GenerateLegalDocDto(int ClientId, string DocType, int DepartmentId, int SignerId, string? ContractNumber, DateTime? ContractDate);
    public record SaveLegalDocToCardDto(int ClientId, string? FileName);
}
