/*
 * Serves the contract API: listing, reading, creating, changing status, deleting, file downloads,
 * previews, registry views and two upsert forms for per-contract extra data. Each action first
 * asks PermissionService about one permission flag. Callers whose role is not superadmin and who
 * carry a department_id claim are then limited to their own department. Creation loads client,
 * department, signer and template, normalizes the number, renders HTML, and writes a DOCX into the
 * contracts folder, storing only its file name. The download, PDF, regenerate and delete actions
 * resolve that name against the same folder. Previews write token-named DOCX files to a previews
 * subfolder, which two GET actions read back for up to an hour.
 */
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Linq.Expressions;
using System.Text.Json;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class ContractsController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly PermissionService _perm;
    /// <summary>
    /// Resolved once, from the process's current directory when the type is first used. Stored
    /// contract DOCX files, their cached PDFs and the previews subfolder all live here.
    /// Contract.DocxFilePath holds a name relative to this folder, not a full path.
    /// </summary>
    private static readonly string ContractsDir = Path.Combine(Directory.GetCurrentDirectory(), "contracts");

    public ContractsController(AppDbContext context, IConfiguration config, IHttpClientFactory httpClientFactory, PermissionService perm)
    {
        _context = context;
        _config = config;
        _httpClientFactory = httpClientFactory;
        _perm = perm;
        // Runs on every controller instance, so the folder exists before any action writes into
        // it.
        if (!Directory.Exists(ContractsDir))
        {
            Directory.CreateDirectory(ContractsDir);
        }
    }

    /// <summary>
    /// Reads identity claims with fallbacks: a missing role becomes "", an id that is missing or
    /// not numeric becomes 0, and a department claim that is missing or not numeric becomes null.
    /// Every department check in this controller also requires HasValue. A caller without a usable
    /// department claim is therefore never narrowed to one department.
    /// </summary>
    private (string role, int userId, int? departmentId) GetCurrentUserInfo()
    {
        var userRole = User.FindFirst(ClaimTypes.Role)?.Value ?? "";
        var userIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        var userId = int.TryParse(userIdStr, out var uid) ? uid : 0;
        var deptClaim = User.FindFirst("department_id")?.Value;
        int? userDepartmentId = int.TryParse(deptClaim, out var dept) ? dept : null;
        return (userRole, userId, userDepartmentId);
    }

    /// <summary>Нормализует номер договора: добавляет код отделения в конце если не указан</summary>
    private static string NormalizeContractNumber(string number, string deptCode)
    {
        // A null number or code is treated as empty. With code "AB": "15" becomes "15-AB", while
        // "15-ab" and "15AB" stay unchanged because the ending is compared ignoring case. An empty
        // or blank code returns the trimmed number as is. CreateContract and both preview actions
        // use this, so they produce the same number for the same input.
        var trimmed = (number ?? "").Trim();
        var code = (deptCode ?? "").Trim();
        if (string.IsNullOrEmpty(code)) return trimmed;
        if (trimmed.EndsWith(code, StringComparison.OrdinalIgnoreCase)) return trimmed;
        return $"{trimmed}-{code}";
    }

    // GET api/contracts?departmentId=1&status=draft&q=search&page=1&limit=25
    [HttpGet]
    public async Task<IActionResult> ListContracts([FromQuery] int? departmentId, [FromQuery] string? status, [FromQuery] string? q, [FromQuery] int page = 1, [FromQuery] int limit = 25)
    {
        // A denied permission returns 403 before any data is read. The same pattern opens every
        // action except the two token-based preview downloads.
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        var query = _context.Contracts
            .Include(c => c.Client)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .AsQueryable();

        // Apply department filter for non-superadmin
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue)
        {
            // "superadmin" is compared ignoring case, so "SuperAdmin" also skips this filter.
            query = query.Where(c => c.DepartmentId == currentDeptId.Value);
        }

        // This is combined with the role filter by AND. A restricted user who asks for another
        // department gets an empty page, not a 403.
        if (departmentId.HasValue)
            query = query.Where(c => c.DepartmentId == departmentId.Value);
        // Status must match exactly; no list of valid statuses is checked here.
        if (!string.IsNullOrWhiteSpace(status))
            query = query.Where(c => c.Status == status);
        // The search text matches as a substring of the contract number or of "LastName FirstName
        // MiddleName" joined with single spaces. Searching "Ivanov Petr" can therefore hit the
        // joined full name.
        if (!string.IsNullOrWhiteSpace(q))
            query = query.Where(c => (c.ContractNumber != null && c.ContractNumber.Contains(q)) ||
                                (c.Client != null && (c.Client.LastName + " " + c.Client.FirstName + " " + c.Client.MiddleName).Contains(q)));

        // Counted before Skip/Take, so total reflects every match and not just the returned page.
        var totalCount = await query.CountAsync();

        // Sorted newest first, then paged. For page 3 with limit 25, rows 51–75 are returned after
        // skipping (3-1)*25 = 50. Template name and HTML content are sent as empty strings; only
        // GetContract fills them.
        var contracts = await query.OrderByDescending(c => c.CreatedAt)
            .Skip((page - 1) * limit).Take(limit)
            .Select(c => new ContractDto(c.Id, c.ClientId, c.Client != null ? c.Client.LastName + " " + c.Client.FirstName + " " + c.Client.MiddleName : "", c.DepartmentId, c.Department != null ? c.Department.Name : "", c.SignerId, c.Signer != null ? c.Signer.FullName : "", c.TemplateId, "", c.ContractNumber, "", c.Status, c.CreatedAt))
            .ToListAsync();

        // The same total is sent both in this header and in the body.
        Response.Headers.Append("X-Total-Count", totalCount.ToString());
        return Ok(new { items = contracts, total = totalCount, page, limit });
    }

    /// <summary>
    /// Returns every matching contract, with no paging and no explicit order. An unknown client id
    /// yields an empty list, not 404.
    /// </summary>
    [HttpGet("client/{clientId}")]
    public async Task<ActionResult<IEnumerable<ContractDto>>> GetClientContracts(int clientId)
    {
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        var query = _context.Contracts
            .Include(c => c.Client)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .Where(c => c.ClientId == clientId);

        // Apply department filter for non-superadmin
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue)
        {
            query = query.Where(c => c.DepartmentId == currentDeptId.Value);
        }

        var contracts = await query
            .Select(c => new ContractDto(c.Id, c.ClientId, c.Client != null ? c.Client.LastName + " " + c.Client.FirstName + " " + c.Client.MiddleName : "", c.DepartmentId, c.Department != null ? c.Department.Name : "", c.SignerId, c.Signer != null ? c.Signer.FullName : "", c.TemplateId, "", c.ContractNumber, "", c.Status, c.CreatedAt))
            .ToListAsync();

        return contracts;
    }

    /// <summary>
    /// Existence is checked before department. A missing id gives 404, while a contract of another
    /// department gives 403.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<ContractDto>> GetContract(int id)
    {
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        var contract = await _context.Contracts
            .Include(c => c.Client)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .Include(c => c.Template)
            .FirstOrDefaultAsync(x => x.Id == id);

        if (contract == null) return NotFound();

        // Department check for non-superadmin
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue)
        {
            if (contract.DepartmentId != currentDeptId.Value)
                return Forbid();
        }

        // Unlike the list projections, this fills the template name and the full HtmlContent.
        return new ContractDto(
            contract.Id,
            contract.ClientId,
            contract.Client != null ? contract.Client.LastName + " " + contract.Client.FirstName + " " + contract.Client.MiddleName : "",
            contract.DepartmentId,
            contract.Department != null ? contract.Department.Name : "",
            contract.SignerId,
            contract.Signer != null ? contract.Signer.FullName : "",
            contract.TemplateId,
            contract.Template != null ? contract.Template.Name : "",
            contract.ContractNumber,
            contract.HtmlContent,
            contract.Status,
            contract.CreatedAt);
    }

    /// <summary>
    /// Changing status requires the ContractsCreate flag; no separate edit permission is consulted.
    /// </summary>
    [HttpPatch("{id}/status")]
    public async Task<IActionResult> UpdateStatus(int id, [FromBody] UpdateContractStatusDto dto)
    {
        if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();
        var contract = await _context.Contracts.FindAsync(id);
        if (contract == null) return NotFound();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue && contract.DepartmentId != currentDeptId.Value)
            return Forbid();

        // Allowed values are exact, case-sensitive strings. A null or differently cased status
        // fails Contains and returns 400 listing the allowed values.
        var validStatuses = new[] { "draft", "pending_signature", "signed", "terminated" };
        if (!validStatuses.Contains(dto.Status))
            return BadRequest($"Недопустимый статус. Допустимые: {string.Join(", ", validStatuses)}");

        // Captured before overwriting so the audit diff can show both sides.
        var oldStatus = contract.Status;
        contract.Status = dto.Status;
        // The status change is committed here, before the audit row is created; the audit row goes
        // in a second save.
        await _context.SaveChangesAsync();

        // Логирование
        var userIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // The actor id is read again from the claim. It becomes null when the claim is not numeric
        // or names no row in Users, so ActorUserId only ever holds an existing user id or null.
        // CreateContract and DeleteContract repeat this same block.
        int? userId = int.TryParse(userIdStr, out var uid) ? uid : null;
        if (userId != null)
        {
            var userExists = await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value);
            if (!userExists) userId = null;
        }
        // DiffJson looks like {"oldStatus":"draft","newStatus":"signed"}. EntityId is the route
        // id.
        var auditLog = new AuditLog
        {
            Action = "update_status",
            Entity = "contract",
            EntityId = id,
            DiffJson = JsonSerializer.Serialize(new { oldStatus, newStatus = dto.Status }),
            ActorUserId = userId,
            CreatedAt = DateTime.UtcNow
        };
        _context.AuditLogs.Add(auditLog);
        await _context.SaveChangesAsync();

        return Ok(new { message = "Статус обновлён", status = dto.Status });
    }

    /// <summary>
    /// Checks run in a fixed order: permission, non-blank number, department restriction, client,
    /// department, signer, template. The first failure returns 400 (or 403 for permission). Nothing
    /// is written to disk or database until all of them pass.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<ContractDto>> CreateContract(CreateContractDto dto)
    {
        if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();
        if (string.IsNullOrWhiteSpace(dto.ContractNumber))
            return BadRequest("Номер договора обязателен");

        // Проверка отделения
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue)
        {
            // A restricted user creating for another department gets 400 here, not 403 as in the
            // other actions.
            if (dto.DepartmentId != currentDeptId.Value)
                return BadRequest("Вы можете создавать договоры только для своего отделения");
        }

        // Validate that client, signer, and department exist
        var client = await _context.Clients.FindAsync(dto.ClientId);
        if (client == null) return BadRequest("Клиент не найден");

        // The department is needed before the number is built, because its Code is appended by
        // NormalizeContractNumber.
        var dept = await _context.Departments.FindAsync(dto.DepartmentId);
        if (dept == null) return BadRequest("Отделение не найдено");

        // Auto-append dept code to contract number if not present
        var contractNumber = NormalizeContractNumber(dto.ContractNumber, dept.Code);

        // The signer must exist and belong to the department chosen in the request. Either failure
        // gives the same 400 message.
        var signer = await _context.Signers.FindAsync(dto.SignerId);
        if (signer == null || signer.DepartmentId != dto.DepartmentId)
            return BadRequest("Подписант не найден или не относится к выбранному отделению");

        var template = await _context.DocumentTemplates.FindAsync(dto.TemplateId);
        if (template == null) return BadRequest("Шаблон не найден");

        // Рендерим подстановочные поля: {{client_fio}}, {{dept_name}}, {{signer_fio}},
        // {{contract_number}}, {{current_date}}, {{contract_date}}
        var sourceHtml = string.IsNullOrWhiteSpace(dto.HtmlContent) ? template.HtmlContent : dto.HtmlContent;
        // A missing contract date falls back to the current UTC time. The renderer receives both
        // "now" and this contract date as separate values.
        var contractDate = dto.ContractDate ?? DateTime.UtcNow;
        // Client-edited HTML, when not blank, replaces the template's HTML as the source before
        // placeholders are filled.
        var renderedHtml = DocumentTemplateRenderer.Render(
            sourceHtml, client, dept, signer, contractNumber, DateTime.UtcNow, contractDate);

        // Если шаблон имеет DOCX-файл — рендерим его с подстановкой данных и сохраняем в contracts/
        string? docxRelPath = null;
        // Template DOCX paths are relative to a "templates" folder under the current directory. If
        // the template names a DOCX that is absent on disk, no DOCX is produced at all. The HTML
        // fallback below runs only when the template has no DOCX path.
        if (!string.IsNullOrWhiteSpace(template.DocxFilePath))
        {
            var templatesRoot = Path.Combine(Directory.GetCurrentDirectory(), "templates");
            var docxFull = Path.Combine(templatesRoot, template.DocxFilePath);
            if (System.IO.File.Exists(docxFull))
            {
                var docxBytes = DocxTemplateRenderer.Render(
                    docxFull, client, dept, signer, contractNumber,
                    DateTime.UtcNow, contractDate, null);
                // Each character that is invalid in a file name becomes "_", so "12/AB" gives
                // "12_AB". The name then gets a UTC timestamp to the second, yyyyMMddHHmmss, and
                // the .docx extension.
                var safeName = string.Join("_", contractNumber.Split(Path.GetInvalidFileNameChars()));
                var fileName = $"contract_{safeName}_{DateTime.UtcNow:yyyyMMddHHmmss}.docx";
                // Only the bare file name is kept; readers combine it with ContractsDir.
                docxRelPath = fileName;
                var fullPath = Path.Combine(ContractsDir, fileName);
                await System.IO.File.WriteAllBytesAsync(fullPath, docxBytes);
            }
        }
        // Если DOCX-шаблона нет — генерируем DOCX из renderedHtml тем же конвертером
        else if (!string.IsNullOrWhiteSpace(renderedHtml))
        {
            // Used when the template has no DOCX path, converting the already rendered HTML. If
            // the rendered HTML is blank, the contract is saved with no DOCX.
            var docxBytes = Ixdezo.Api.Services.DocxHtmlConverter.HtmlToDocx(renderedHtml);
            var safeName = string.Join("_", contractNumber.Split(Path.GetInvalidFileNameChars()));
            var fileName = $"contract_{safeName}_{DateTime.UtcNow:yyyyMMddHHmmss}.docx";
            docxRelPath = fileName;
            var fullPath = Path.Combine(ContractsDir, fileName);
            await System.IO.File.WriteAllBytesAsync(fullPath, docxBytes);
        }

        // Status is not assigned here, so the new contract gets whatever default the Contract
        // entity defines.
        var contract = new Contract
        {
            ClientId = dto.ClientId,
            DepartmentId = dto.DepartmentId,
            SignerId = dto.SignerId,
            TemplateId = dto.TemplateId,
            ContractNumber = contractNumber,
            HtmlContent = renderedHtml,
            DocxFilePath = docxRelPath,
            CreatedAt = DateTime.UtcNow,
        };

        _context.Contracts.Add(contract);
        // Saved before the audit row so that contract.Id has its generated value for EntityId.
        await _context.SaveChangesAsync();

        // Logging creation
        var userIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        int? auditUserId = int.TryParse(userIdStr, out var uid) ? uid : null;
        if (auditUserId != null)
        {
            var userExists = await _context.Users.AsNoTracking().AnyAsync(u => u.Id == auditUserId.Value);
            if (!userExists) auditUserId = null;
        }
        // The whole request DTO is serialized, including any submitted HTML. The actor id is
        // resolved the same way as in UpdateStatus.
        var createAudit = new AuditLog
        {
            Action = "create",
            Entity = "contract",
            EntityId = contract.Id,
            DiffJson = JsonSerializer.Serialize(dto),
            ActorUserId = auditUserId,
            CreatedAt = DateTime.UtcNow
        };
        _context.AuditLogs.Add(createAudit);
        await _context.SaveChangesAsync();

        // CreatedAtAction puts a Location for GetContract with the new id. The body reuses the
        // entities already loaded instead of querying again.
        return CreatedAtAction(nameof(GetContract), new { id = contract.Id }, new ContractDto(
            contract.Id,
            contract.ClientId,
            client.LastName + " " + client.FirstName + " " + client.MiddleName,
            contract.DepartmentId,
            dept.Name,
            contract.SignerId,
            signer.FullName,
            contract.TemplateId,
            template.Name,
            contract.ContractNumber,
            contract.HtmlContent,
            contract.Status,
            contract.CreatedAt));
    }

    /// <summary>
    /// Removes the stored DOCX from disk first. The row removal and the audit row are then
    /// committed together by one SaveChangesAsync.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteContract(int id)
    {
        if (!await _perm.Can(p => p.ContractsDelete)) return Forbid();
        var contract = await _context.Contracts.FindAsync(id);
        if (contract == null) return NotFound();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue && contract.DepartmentId != currentDeptId.Value)
            return Forbid();

        // Удаляем DOCX-файл если есть
        if (!string.IsNullOrWhiteSpace(contract.DocxFilePath))
        {
            var docxPath = Path.Combine(ContractsDir, contract.DocxFilePath);
            // A DocxFilePath whose file is already gone is skipped without error.
            if (System.IO.File.Exists(docxPath)) System.IO.File.Delete(docxPath);
        }

        _context.Contracts.Remove(contract);

        var userIdStr = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        int? userId = int.TryParse(userIdStr, out var uid) ? uid : null;
        if (userId != null)
        {
            var userExists = await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value);
            if (!userExists) userId = null;
        }
        // The number and client id are copied into the audit row because the contract row itself
        // is being removed.
        var auditLog = new AuditLog
        {
            Action = "delete",
            Entity = "contract",
            EntityId = id,
            DiffJson = JsonSerializer.Serialize(new { contractNumber = contract.ContractNumber, clientId = contract.ClientId }),
            ActorUserId = userId,
            CreatedAt = DateTime.UtcNow
        };
        _context.AuditLogs.Add(auditLog);
        await _context.SaveChangesAsync();

        return Ok(new { message = "Договор удалён" });
    }

    // GET api/contracts/{id}/docx — returns DOCX file
    [HttpGet("{id}/docx")]
    public async Task<IActionResult> DownloadDocx(int id)
    {
        // A blank DocxFilePath and a missing file return different 404 messages, so callers can
        // tell "never generated" from "lost on disk".
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var contract = await _context.Contracts.FindAsync(id);
        if (contract == null) return NotFound();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue && contract.DepartmentId != currentDeptId.Value)
            return Forbid();
        if (string.IsNullOrWhiteSpace(contract.DocxFilePath))
            return NotFound("DOCX file not generated for this contract");

        var docxPath = Path.Combine(ContractsDir, contract.DocxFilePath);
        if (!System.IO.File.Exists(docxPath))
            return NotFound("DOCX file not found on disk");

        var bytes = await System.IO.File.ReadAllBytesAsync(docxPath);
        // The download name uses the stored contract number as is, for example
        // "Договор_15-AB.docx".
        var fileName = $"Договор_{contract.ContractNumber}.docx";
        return File(bytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
    }

    // Конвертация DOCX договора → PDF с кешированием результата рядом с DOCX
    [HttpGet("{id}/pdf")]
    public async Task<IActionResult> DownloadPdf(int id)
    {
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var contract = await _context.Contracts.FindAsync(id);
        if (contract == null) return NotFound();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue && contract.DepartmentId != currentDeptId.Value)
            return Forbid();
        if (string.IsNullOrWhiteSpace(contract.DocxFilePath))
            return NotFound("DOCX file not generated for this contract");

        var docxPath = Path.Combine(ContractsDir, contract.DocxFilePath);
        if (!System.IO.File.Exists(docxPath))
            return NotFound("DOCX file not found on disk");

        // The PDF shares the DOCX name with a .pdf extension and sits in the same folder.
        var pdfFileName = Path.ChangeExtension(contract.DocxFilePath, ".pdf");
        var pdfPath = Path.Combine(ContractsDir, pdfFileName);

        // Once a PDF has been written, later calls serve it directly and never convert again.
        if (System.IO.File.Exists(pdfPath))
        {
            var cachedPdfBytes = await System.IO.File.ReadAllBytesAsync(pdfPath);
            return File(cachedPdfBytes, "application/pdf", $"Договор_{contract.ContractNumber}.pdf");
        }

        // A failed conversion is logged to the console and returns 500 with the exception message.
        // The DOCX stream is disposed by await using when the block exits.
        try
        {
            await using var docxStream = System.IO.File.OpenRead(docxPath);
            var pdfBytes = DocxPdfConverter.Convert(docxStream);
            await System.IO.File.WriteAllBytesAsync(pdfPath, pdfBytes);
            return File(pdfBytes, "application/pdf", $"Договор_{contract.ContractNumber}.pdf");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Contract PDF conversion failed: {ex.Message}");
            return StatusCode(500, "Ошибка конвертации в PDF: " + ex.Message);
        }
    }

    // Генерация HTML по шаблону и данным формы — без сохранения в БД.
    // Используется при создании нового договора, до фактического сохранения.
    [HttpPost("preview-html")]
    public async Task<IActionResult> PreviewHtml(CreateContractDto dto)
    {
        // Performs the same lookups and number normalization as CreateContract but saves nothing.
        // It checks only that the signer exists, not its department, and applies no department
        // restriction to the caller.
        if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();
        if (string.IsNullOrWhiteSpace(dto.ContractNumber))
            return BadRequest("Номер договора обязателен");

        // Валидация
        var client = await _context.Clients.FindAsync(dto.ClientId);
        if (client == null) return BadRequest("Клиент не найден");
        var dept = await _context.Departments.FindAsync(dto.DepartmentId);
        if (dept == null) return BadRequest("Отделение не найдено");
        // Apply code-based number
        var contractNumber = NormalizeContractNumber(dto.ContractNumber, dept.Code);
        var signer = await _context.Signers.FindAsync(dto.SignerId);
        if (signer == null) return BadRequest("Подписант не найден");
        var template = await _context.DocumentTemplates.FindAsync(dto.TemplateId);
        if (template == null) return BadRequest("Шаблон не найден");

        // Используем HtmlContent из dto если он был отредактирован пользователем вручную,
        // иначе берём заготовку из шаблона
        var sourceHtml = string.IsNullOrWhiteSpace(dto.HtmlContent)
            ? template.HtmlContent
            : dto.HtmlContent;

        // Uses the same date fallback and source choice as CreateContract, so the preview matches
        // what creation would render.
        var contractDate = dto.ContractDate ?? DateTime.UtcNow;
        var renderedHtml = DocumentTemplateRenderer.Render(
            sourceHtml, client, dept, signer, contractNumber, DateTime.UtcNow, contractDate);

        // Returns only the rendered HTML.
        return Ok(new { htmlContent = renderedHtml });
    }

    // Превью DOCX — рендерит шаблон, сохраняет в temp-папку и возвращает токен для загрузки.
    [HttpPost("preview-docx")]
    public async Task<IActionResult> PreviewDocx(CreateContractDto dto)
    {
        // Needs a template with a DOCX file on disk; there is no HTML-to-DOCX fallback here,
        // unlike CreateContract.
        if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();
        if (string.IsNullOrWhiteSpace(dto.ContractNumber))
            return BadRequest("Номер договора обязателен");

        var client = await _context.Clients.FindAsync(dto.ClientId);
        if (client == null) return BadRequest("Клиент не найден");
        var dept = await _context.Departments.FindAsync(dto.DepartmentId);
        if (dept == null) return BadRequest("Отделение не найдено");
        // Apply code-based number
        var contractNumber = NormalizeContractNumber(dto.ContractNumber, dept.Code);
        var signer = await _context.Signers.FindAsync(dto.SignerId);
        if (signer == null) return BadRequest("Подписант не найден");
        var template = await _context.DocumentTemplates.FindAsync(dto.TemplateId);
        if (template == null) return BadRequest("Шаблон не найден");

        if (string.IsNullOrWhiteSpace(template.DocxFilePath))
            return BadRequest("У шаблона нет DOCX-файла. Загрузите файл в разделе Шаблоны.");

        var templatesRoot = Path.Combine(Directory.GetCurrentDirectory(), "templates");
        var templateFullPath = Path.Combine(templatesRoot, template.DocxFilePath);
        if (!System.IO.File.Exists(templateFullPath))
            return BadRequest("Файл шаблона не найден на диске");

        // dto.ContractDate is passed as received, which may be null. CreateContract instead
        // substitutes the current time.
        var docxBytes = DocxTemplateRenderer.Render(
            templateFullPath, client, dept, signer,
            contractNumber, DateTime.UtcNow, dto.ContractDate, null);

        // Сохраняем в temp с уникальным токеном
        var saveDir = Path.Combine(ContractsDir, "previews");
        // Has no effect when the folder already exists.
        Directory.CreateDirectory(saveDir);
        // "N" format gives 32 hex digits without hyphens. This token is the only handle the client
        // gets for the stored preview.
        var token = Guid.NewGuid().ToString("N");
        var fileName = $"preview_{token}.docx";
        var fullPath = Path.Combine(saveDir, fileName);
        await System.IO.File.WriteAllBytesAsync(fullPath, docxBytes);

        return Ok(new { token, fileName });
    }

    // Конвертация временного превью DOCX → PDF.
    [HttpGet("preview-pdf/{token}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetPreviewPdf(string token)
    {
        // AllowAnonymous overrides the class-level Authorize, so this action is located purely by
        // the token in the route.
        var previewsDir = Path.Combine(ContractsDir, "previews");
        var fullPath = Path.Combine(previewsDir, $"preview_{token}.docx");

        if (!System.IO.File.Exists(fullPath))
            return NotFound("Preview not found or expired");

        var fileInfo = new FileInfo(fullPath);
        // Expiry is one hour from the file's creation time. An expired DOCX is deleted, any
        // deletion error is swallowed, and the call still returns 404.
        if (DateTime.UtcNow - fileInfo.CreationTimeUtc > TimeSpan.FromHours(1))
        {
            try { System.IO.File.Delete(fullPath); } catch { }
            return NotFound("Preview expired");
        }

        // The converted PDF is cached next to the preview DOCX under the same token.
        var pdfPath = Path.Combine(previewsDir, $"preview_{token}.pdf");

        if (System.IO.File.Exists(pdfPath))
        {
            var cachedPdfBytes = await System.IO.File.ReadAllBytesAsync(pdfPath);
            return File(cachedPdfBytes, "application/pdf", "Договор.pdf");
        }

        try
        {
            await using var docxStream = System.IO.File.OpenRead(fullPath);
            var pdfBytes = DocxPdfConverter.Convert(docxStream);
            await System.IO.File.WriteAllBytesAsync(pdfPath, pdfBytes);
            return File(pdfBytes, "application/pdf", "Договор.pdf");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Preview PDF conversion failed: {ex.Message}");
            return StatusCode(500, "Ошибка конвертации в PDF: " + ex.Message);
        }
    }

    // Скачивание DOCX превью (требует авторизации)
    [Authorize]
    [HttpGet("preview-docx/{token}/download")]
    public IActionResult DownloadPreviewDocx(string token, [FromQuery] string? contractNumber)
    {
        var previewsDir = Path.Combine(ContractsDir, "previews");
        var fileName = $"preview_{token}.docx";
        var fullPath = Path.Combine(previewsDir, fileName);

        if (!System.IO.File.Exists(fullPath))
            return NotFound("Preview not found or expired");

        // Проверяем срок хранения: превью живёт 1 час
        var fileInfo = new FileInfo(fullPath);
        if (DateTime.UtcNow - fileInfo.CreationTimeUtc > TimeSpan.FromHours(1))
        {
            try { System.IO.File.Delete(fullPath); } catch { }
            return NotFound("Preview expired");
        }

        var bytes = System.IO.File.ReadAllBytes(fullPath);
        var outName = !string.IsNullOrWhiteSpace(contractNumber)
            ? $"Договор_{contractNumber}.docx"
            : "Договор.docx";
        return File(bytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", outName);
    }

    [HttpPost("{id}/regenerate-docx")]
    public async Task<IActionResult> RegenerateDocx(int id)
    {
        // Loads all four related entities because re-rendering needs them. Any one missing returns
        // 400.
        if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();
        var contract = await _context.Contracts
            .Include(c => c.Client)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .Include(c => c.Template)
            .FirstOrDefaultAsync(c => c.Id == id);

        if (contract == null) return NotFound();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue && contract.DepartmentId != currentDeptId.Value)
            return Forbid();
        if (contract.Client == null || contract.Department == null || contract.Signer == null || contract.Template == null)
            return BadRequest("Missing related data");

        if (string.IsNullOrWhiteSpace(contract.Template.DocxFilePath))
            return BadRequest("Template does not have a DOCX file");

        var templatesRoot = Path.Combine(Directory.GetCurrentDirectory(), "templates");
        var templateFullPath = Path.Combine(templatesRoot, contract.Template.DocxFilePath);
        if (!System.IO.File.Exists(templateFullPath))
            return BadRequest("Template DOCX file not found");

        // Called without a contract date or the trailing argument that CreateContract passes.
        var docxBytes = DocxTemplateRenderer.Render(
            templateFullPath,
            contract.Client,
            contract.Department,
            contract.Signer,
            contract.ContractNumber,
            DateTime.UtcNow);

        // Builds the name as in CreateContract. The timestamp keeps it distinct from the old file
        // unless both fall in the same second.
        var safeName = string.Join("_", contract.ContractNumber.Split(Path.GetInvalidFileNameChars()));
        var fileName = $"contract_{safeName}_{DateTime.UtcNow:yyyyMMddHHmmss}.docx";

        // Удаляем старый файл если есть
        if (!string.IsNullOrWhiteSpace(contract.DocxFilePath))
        {
            var oldPath = Path.Combine(ContractsDir, contract.DocxFilePath);
            if (System.IO.File.Exists(oldPath)) System.IO.File.Delete(oldPath);
        }

        var savePath = Path.Combine(ContractsDir, fileName);
        await System.IO.File.WriteAllBytesAsync(savePath, docxBytes);

        // Only the file name changes; the rendered HTML stored on the contract stays as it was.
        contract.DocxFilePath = fileName;
        await _context.SaveChangesAsync();

        return Ok(new { fileName, message = "DOCX regenerated successfully" });
    }

    // Единый реестр договоров (с учётом отделения пользователя)
    [HttpGet("registry")]
    public async Task<ActionResult<IEnumerable<ContractRegistryDto>>> GetUnifiedRegistry()
    {
        // Applies the usual department restriction, then delegates to BuildRegistryAsync.
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        var query = _context.Contracts.AsQueryable();

        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue)
        {
            query = query.Where(c => c.DepartmentId == currentDeptId.Value);
        }

        var rows = await BuildRegistryAsync(query);
        return rows;
    }

    // Реестр договоров конкретного отделения
    [HttpGet("registry/{departmentId}")]
    public async Task<ActionResult<IEnumerable<ContractRegistryDto>>> GetDepartmentRegistry(int departmentId)
    {
        if (!await _perm.Can(p => p.ContractsView)) return Forbid();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        // Here the department comes from the route. A restricted user asking for another
        // department gets 403 rather than an empty list.
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue)
        {
            if (departmentId != currentDeptId.Value)
                return Forbid();
        }

        var rows = await BuildRegistryAsync(_context.Contracts.Where(c => c.DepartmentId == departmentId));
        return rows;
    }

    /// <summary>
    /// Projects into a new Contract that carries only Client and Department, so no other
    /// navigations are loaded. It then runs four batch queries keyed by the collected ids and
    /// merges the results in memory. ToDictionaryAsync throws on a duplicate key, so each contract
    /// is expected to have at most one extra row, one mobile record and one route sheet.
    /// </summary>
    private async Task<List<ContractRegistryDto>> BuildRegistryAsync(IQueryable<Contract> query)
    {
        var contracts = await query
            .OrderByDescending(c => c.CreatedAt)
            .Select(c => new Contract
            {
                Id = c.Id,
                ClientId = c.ClientId,
                DepartmentId = c.DepartmentId,
                ContractNumber = c.ContractNumber,
                CreatedAt = c.CreatedAt,
                Status = c.Status,
                Client = c.Client,
                Department = c.Department
            })
            .AsNoTracking()
            .ToListAsync();

        // An empty list makes the follow-up Contains filters match nothing, so each dictionary
        // comes back empty.
        var contractIds = contracts.Select(c => c.Id).ToList();

        var extras = await _context.ContractRegistryExtras
            .Where(e => contractIds.Contains(e.ContractId))
            .ToDictionaryAsync(e => e.ContractId);

        var mobiles = await _context.MobileServiceRecords
            .Where(m => contractIds.Contains(m.ContractId))
            .ToDictionaryAsync(m => m.ContractId);

        var routeSheets = await _context.RouteSheets
            .Where(r => contractIds.Contains(r.ContractId))
            .ToDictionaryAsync(r => r.ContractId);

        var sheetIds = routeSheets.Values.Select(r => r.Id).ToList();
        // A route sheet counts as signed when at least one signature row with EntityType
        // "routesheet" points at its id. Distinct collapses multiple signatures.
        var signedSheetIds = await _context.DocumentSignatures
            .Where(s => s.EntityType == "routesheet" && sheetIds.Contains(s.EntityId))
            .Select(s => s.EntityId)
            .Distinct()
            .ToListAsync();
        var signedRsSet = signedSheetIds.ToHashSet();

        // Contracts without extras, a mobile record or a route sheet get nulls and false, not an
        // error. Rows keep the newest-first order.
        return contracts.Select(c =>
        {
            extras.TryGetValue(c.Id, out var extra);
            mobiles.TryGetValue(c.Id, out var mobile);
            routeSheets.TryGetValue(c.Id, out var routeSheet);
            var routeSheetExists = routeSheet != null;
            var routeSheetStatus = routeSheet?.Status;
            var routeSheetSigned = routeSheet != null && signedRsSet.Contains(routeSheet.Id);
            return MapRegistryRow(c, extra, mobile, routeSheetExists, routeSheetStatus, routeSheetSigned);
        }).ToList();
    }

    /// <summary>
    /// Age is 0 when the client or birth date is missing. Otherwise the year difference is reduced
    /// by one if this year's birthday is still ahead: born in June, checked in March 30 years
    /// later, gives 30 - 1 = 29.
    /// </summary>
    private static ContractRegistryDto MapRegistryRow(Contract c, ContractRegistryExtra? extra, MobileServiceRecord? mobile, bool routeSheetExists, string? routeSheetStatus, bool routeSheetSignedKep)
    {
        var client = c.Client;
        var age = 0;
        if (client != null && client.BirthDate.HasValue)
        {
            var today = DateTime.Today;
            age = today.Year - client.BirthDate.Value.Year;
            if (client.BirthDate.Value.Date > today.AddYears(-age)) age--;
        }

        // Null unless the representative's last name is non-blank. The joined name is trimmed, so
        // missing first or middle names don't leave trailing spaces.
        var legalRep = client != null && !string.IsNullOrWhiteSpace(client.LegalRepLastName)
            ? $"{client.LegalRepLastName} {client.LegalRepFirstName} {client.LegalRepMiddleName}".Trim()
            : null;

        // Where both exist, values stored in the extra row win over client values: SNILS,
        // disability group, ICD code and both diagnoses. ActualAddressSameAsRegistration defaults
        // to true and IsIncapacitated to false when there is no client.
        return new ContractRegistryDto(
            c.Id,
            c.ClientId,
            c.DepartmentId,
            c.Department?.Name ?? "",
            c.Department?.Code,
            client != null ? $"{client.LastName} {client.FirstName} {client.MiddleName}".Trim() : "",
            c.ContractNumber,
            c.CreatedAt,
            c.Status,
            legalRep,
            client?.BirthDate,
            age,
            client?.Gender,
            client?.Mobility,
            client?.RegistrationAddress,
            client?.ActualAddress,
            client?.ActualAddressSameAsRegistration ?? true,
            client?.Phone,
            client?.IsIncapacitated ?? false,
            extra?.ManualSnils ?? client?.Snils,
            client?.OmsPolicy,
            extra?.ReferredBy,
            extra?.IsRepeatCourse,
            extra?.District,
            extra?.Region,
            extra?.DisabilityGroup ?? client?.RehabDisabilityGroup,
            extra?.IcdCode ?? client?.RehabDiagnosisCode,
            extra?.DiagnosisMain ?? client?.RehabMainDiagnosis,
            extra?.DiagnosisConcomitant ?? client?.RehabComorbidDiagnosis,
            extra?.Shrm,
            extra?.DisabilityExpiry,
            extra?.ServiceActDate,
            extra?.ClosingMonth,
            extra?.PersonDays,
            extra?.CloseDate,
            mobile == null ? null : MapMobile(mobile),
            routeSheetExists,
            routeSheetStatus,
            routeSheetSignedKep);
    }

    /// <summary>
    /// Arguments are positional, so their order must match the MobileServiceDto constructor
    /// exactly. Adding a service means updating the entity, both DTOs, this call and
    /// SaveMobileService together.
    /// </summary>
    private static MobileServiceDto MapMobile(MobileServiceRecord m)
    {
        return new MobileServiceDto(
            m.RehabType, m.MobilityRestrictionDegree, m.MovesUsing, m.ClinicAttachment, m.ServicesLast2Years,
            m.Physiotherapy, m.LaserTherapy, m.MagnetoTherapy, m.LightTherapy, m.ElectroTherapy,
            m.Darsonvalization, m.Phonophoresis, m.MechanoTherapy, m.KinesoTherapy, m.HydrokinesoTherapy,
            m.PsychoTherapy, m.KinesioTaping, m.BiofeedbackTherapy, m.TherapeuticExercise, m.TherapeuticMassage,
            m.ManualMassage, m.LymphaticDrainageMassage, m.Reflexotherapy, m.SpeechTherapyTotal, m.SpeechTherapyExam,
            m.SpeechTherapyLesson, m.SpeechTherapyMassage, m.Observation, m.HealthChangeAssessment, m.LeisureSkillsTraining,
            m.SocioculturalParticipation, m.LiteratureProvision, m.CultureVisitAssistance, m.LeisureProgramsDevelopment, m.CapabilitiesDiagnosticsEcg,
            m.CapabilitiesDiagnostics, m.SocioPedagogicalDiagnostics, m.SelfCareSkillsRestoration, m.SocialEnvironmentConsulting, m.PedagogicalEducation,
            m.SocioPedagogicalPatronage, m.PsychologicalConsulting, m.PsychologicalDiagnostics, m.PsychologicalCorrection, m.PsychotherapeuticHelp,
            m.PsychologicalPrevention, m.SocioPsychologicalTraining, m.SocioPsychologicalPatronage, m.ServicesIntroduction, m.ClothingRepair,
            m.Macrame, m.Knitting, m.Embroidery, m.DrawingBasics, m.PaintingBasics,
            m.Plasticineography, m.Applique, m.Sewing, m.Beadwork, m.FeltingWool,
            m.LaborTherapy, m.PedagogicalCorrection, m.CorrectionalEducation, m.VocationalInforming, m.VocationalConsulting,
            m.VocationalTraining, m.IndustrialAdaptation, m.GreenWorkshop, m.SoapMaking, m.CreativeWorkshop,
            m.ComputerLiteracy);
    }

    /// <summary>
    /// Upserts the single extra row for the contract. Every field is overwritten from the request,
    /// so an omitted value clears what was stored. Manual SNILS comes from dto.Snils.
    /// </summary>
    [HttpPut("{id}/registry-extras")]
    public async Task<IActionResult> SaveRegistryExtras(int id, [FromBody] SaveRegistryExtraDto dto)
    {
        if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();
        var contract = await _context.Contracts.FindAsync(id);
        if (contract == null) return NotFound();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue && contract.DepartmentId != currentDeptId.Value)
            return Forbid();

        var extra = await _context.ContractRegistryExtras.FirstOrDefaultAsync(e => e.ContractId == id);
        if (extra == null)
        {
            extra = new ContractRegistryExtra { ContractId = id };
            _context.ContractRegistryExtras.Add(extra);
        }

        extra.ReferredBy = dto.ReferredBy;
        extra.IsRepeatCourse = dto.IsRepeatCourse;
        extra.District = dto.District;
        extra.Region = dto.Region;
        extra.DisabilityGroup = dto.DisabilityGroup;
        extra.IcdCode = dto.IcdCode;
        extra.DiagnosisMain = dto.DiagnosisMain;
        extra.DiagnosisConcomitant = dto.DiagnosisConcomitant;
        extra.Shrm = dto.Shrm;
        extra.DisabilityExpiry = dto.DisabilityExpiry;
        extra.ServiceActDate = dto.ServiceActDate;
        extra.ClosingMonth = dto.ClosingMonth;
        extra.PersonDays = dto.PersonDays;
        extra.ManualSnils = dto.Snils;

        // Дата закрытия переводит договор в статус "расторгнут", её снятие — обратно в "подписан"
        var hadCloseDate = extra.CloseDate.HasValue;
        extra.CloseDate = dto.CloseDate;
        // Setting a close date moves any non-terminated contract to "terminated". Clearing a date
        // that was previously set, while the contract is terminated, moves it to "signed", even if
        // it was a draft before. Any other combination leaves the status alone, including sending
        // the same date again.
        if (extra.CloseDate.HasValue && contract.Status != "terminated")
        {
            contract.Status = "terminated";
        }
        else if (hadCloseDate && !extra.CloseDate.HasValue && contract.Status == "terminated")
        {
            contract.Status = "signed";
        }

        // The extra row and any status change commit together. The response returns the resulting
        // status so the client can refresh it.
        await _context.SaveChangesAsync();

        return Ok(new { message = "Данные сохранены", status = contract.Status });
    }

    /// <summary>
    /// Upserts the single mobile-service record for the contract, using the same lookup-or-add
    /// pattern as SaveRegistryExtras. Every field is copied from the request, so omitted values are
    /// overwritten with whatever the DTO carries.
    /// </summary>
    [HttpPut("{id}/mobile-services")]
    public async Task<IActionResult> SaveMobileService(int id, [FromBody] SaveMobileServiceDto dto)
    {
        if (!await _perm.Can(p => p.ContractsCreate)) return Forbid();
        var contract = await _context.Contracts.FindAsync(id);
        if (contract == null) return NotFound();
        var (currentRole, _, currentDeptId) = GetCurrentUserInfo();
        if (!string.Equals(currentRole, "superadmin", StringComparison.OrdinalIgnoreCase) && currentDeptId.HasValue && contract.DepartmentId != currentDeptId.Value)
            return Forbid();

        var record = await _context.MobileServiceRecords.FirstOrDefaultAsync(x => x.ContractId == id);
        if (record == null)
        {
            record = new MobileServiceRecord { ContractId = id };
            _context.MobileServiceRecords.Add(record);
        }

        record.RehabType = dto.RehabType;
        record.MobilityRestrictionDegree = dto.MobilityRestrictionDegree;
        record.MovesUsing = dto.MovesUsing;
        record.ClinicAttachment = dto.ClinicAttachment;
        record.ServicesLast2Years = dto.ServicesLast2Years;
        record.Physiotherapy = dto.Physiotherapy;
        record.LaserTherapy = dto.LaserTherapy;
        record.MagnetoTherapy = dto.MagnetoTherapy;
        record.LightTherapy = dto.LightTherapy;
        record.ElectroTherapy = dto.ElectroTherapy;
        record.Darsonvalization = dto.Darsonvalization;
        record.Phonophoresis = dto.Phonophoresis;
        record.MechanoTherapy = dto.MechanoTherapy;
        record.KinesoTherapy = dto.KinesoTherapy;
        record.HydrokinesoTherapy = dto.HydrokinesoTherapy;
        record.PsychoTherapy = dto.PsychoTherapy;
        record.KinesioTaping = dto.KinesioTaping;
        record.BiofeedbackTherapy = dto.BiofeedbackTherapy;
        record.TherapeuticExercise = dto.TherapeuticExercise;
        record.TherapeuticMassage = dto.TherapeuticMassage;
        record.ManualMassage = dto.ManualMassage;
        record.LymphaticDrainageMassage = dto.LymphaticDrainageMassage;
        record.Reflexotherapy = dto.Reflexotherapy;
        record.SpeechTherapyTotal = dto.SpeechTherapyTotal;
        record.SpeechTherapyExam = dto.SpeechTherapyExam;
        record.SpeechTherapyLesson = dto.SpeechTherapyLesson;
        record.SpeechTherapyMassage = dto.SpeechTherapyMassage;
        record.Observation = dto.Observation;
        record.HealthChangeAssessment = dto.HealthChangeAssessment;
        record.LeisureSkillsTraining = dto.LeisureSkillsTraining;
        record.SocioculturalParticipation = dto.SocioculturalParticipation;
        record.LiteratureProvision = dto.LiteratureProvision;
        record.CultureVisitAssistance = dto.CultureVisitAssistance;
        record.LeisureProgramsDevelopment = dto.LeisureProgramsDevelopment;
        record.CapabilitiesDiagnosticsEcg = dto.CapabilitiesDiagnosticsEcg;
        record.CapabilitiesDiagnostics = dto.CapabilitiesDiagnostics;
        record.SocioPedagogicalDiagnostics = dto.SocioPedagogicalDiagnostics;
        record.SelfCareSkillsRestoration = dto.SelfCareSkillsRestoration;
        record.SocialEnvironmentConsulting = dto.SocialEnvironmentConsulting;
        record.PedagogicalEducation = dto.PedagogicalEducation;
        record.SocioPedagogicalPatronage = dto.SocioPedagogicalPatronage;
        record.PsychologicalConsulting = dto.PsychologicalConsulting;
        record.PsychologicalDiagnostics = dto.PsychologicalDiagnostics;
        record.PsychologicalCorrection = dto.PsychologicalCorrection;
        record.PsychotherapeuticHelp = dto.PsychotherapeuticHelp;
        record.PsychologicalPrevention = dto.PsychologicalPrevention;
        record.SocioPsychologicalTraining = dto.SocioPsychologicalTraining;
        record.SocioPsychologicalPatronage = dto.SocioPsychologicalPatronage;
        record.ServicesIntroduction = dto.ServicesIntroduction;
        record.ClothingRepair = dto.ClothingRepair;
        record.Macrame = dto.Macrame;
        record.Knitting = dto.Knitting;
        record.Embroidery = dto.Embroidery;
        record.DrawingBasics = dto.DrawingBasics;
        record.PaintingBasics = dto.PaintingBasics;
        record.Plasticineography = dto.Plasticineography;
        record.Applique = dto.Applique;
        record.Sewing = dto.Sewing;
        record.Beadwork = dto.Beadwork;
        record.FeltingWool = dto.FeltingWool;
        record.LaborTherapy = dto.LaborTherapy;
        record.PedagogicalCorrection = dto.PedagogicalCorrection;
        record.CorrectionalEducation = dto.CorrectionalEducation;
        record.VocationalInforming = dto.VocationalInforming;
        record.VocationalConsulting = dto.VocationalConsulting;
        record.VocationalTraining = dto.VocationalTraining;
        record.IndustrialAdaptation = dto.IndustrialAdaptation;
        record.GreenWorkshop = dto.GreenWorkshop;
        record.SoapMaking = dto.SoapMaking;
        record.CreativeWorkshop = dto.CreativeWorkshop;
        record.ComputerLiteracy = dto.ComputerLiteracy;

        // The new or updated record is written in one save; the contract row itself is not
        // changed.
        await _context.SaveChangesAsync();

        return Ok(new { message = "Данные сохранены" });
    }

}
