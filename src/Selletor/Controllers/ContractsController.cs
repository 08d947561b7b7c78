/*
 * Serves the HTTP API for contracts. It lists and reads contracts together with their client,
 * department, signer, items, acts and act corrections; it creates them with per-department
 * automatic numbering; and it edits, cancels, soft-deletes them and tracks their print, sign and
 * scan stages. Each write asks PermissionService about the caller's numeric user id, saves through
 * the shared database context and then writes an audit entry. The document endpoints render
 * contract, act and medical-card files through the document generator and store them under
 * uploads/{clientId} with matching Document rows. They later bundle those stored files as one PDF,
 * using the conversion service and PdfMerger, or as a ZIP archive. GenerateNextContractNumberAsync
 * serves both the number preview endpoint and Create.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.DTOs;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;

namespace Ixdezo.Api.Selletor.Controllers;

/// <summary>
/// Every action needs an authenticated user. The reading actions need nothing more, while each
/// write action also asks PermissionService for a named permission and answers 403 through Forbid
/// when it is missing.
/// </summary>
[ApiController]
[Route("api/selletor/contracts")]
[Authorize]
public class ContractsController : ControllerBase
{
    /// <summary>
    /// MIME type stored on every Document row this controller creates for a .docx file.
    /// </summary>
    const string DocxMime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    private readonly SelletorDbContext _db;
    private readonly DocumentGeneratorService _docGen;
    private readonly PermissionService _permissionService;
    private readonly AuditService _audit;
    private readonly IxdezoConversionService _conv;

    public ContractsController(SelletorDbContext db, DocumentGeneratorService docGen, PermissionService permissionService, AuditService audit, IxdezoConversionService conv)
    {
        _db = db;
        _docGen = docGen;
        _permissionService = permissionService;
        _audit = audit;
        _conv = conv;
    }

    /// <summary>
    /// Numeric id taken from the NameIdentifier claim. A missing or non-numeric claim yields 0, and
    /// that 0 is passed as is to permission checks, audit entries and CreatedByUserId.
    /// </summary>
    int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;
    /// <summary>
    /// Display name written to audit entries, falling back to "Unknown" when the Name claim is
    /// absent.
    /// </summary>
    string UserName => User.FindFirstValue(ClaimTypes.Name) ?? "Unknown";

    /// <summary>
    /// Returns non-deleted contracts, newest CreatedAt first, optionally narrowed by client and by
    /// status. Everything is loaded with its navigations before the response shape is built, so the
    /// nested ordering and FirstOrDefault calls below run in memory over collections that are
    /// already loaded.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] Guid? clientId, [FromQuery] int? status)
    {
        var query = _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.ContractTypeNav)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .Include(c => c.Workflow)
            .Include(c => c.Items)
            .Include(c => c.Acts).ThenInclude(a => a.Items)
            .Include(c => c.Acts).ThenInclude(a => a.Corrections).ThenInclude(ac => ac.Items)
            .Where(c => !c.IsDeleted);

        if (clientId.HasValue)
            query = query.Where(c => c.ClientId == clientId.Value);
        // Status is matched against the integer value of ContractStatus, so the caller sends the
        // number, while the response reports the enum name.
        if (status.HasValue)
            query = query.Where(c => (int)c.Status == status.Value);

        var contracts = await query.OrderByDescending(c => c.CreatedAt).ToListAsync();

        // TotalAmount comes from the act with the latest ActDate: its newest correction's
        // CorrectedTotalAmount if it has one, otherwise that act's TotalAmount. Only a contract
        // with no acts falls back to its own TotalAmount. Example: an act of 1000 corrected to
        // 800, followed by a later uncorrected act of 1500, gives 1500. Per act, ActualTotal and
        // TotalRefund come from the newest correction by CorrectionDate, and TotalRefund is 0 when
        // there is none.
        return Ok(contracts.Select(c => new
        {
            c.Id, c.ClientId, c.Client?.FullName,
            c.ContractNumber, c.ContractDate,
            c.ContractTypeId, typeName = c.ContractTypeNav?.Name, isSocialType = c.ContractTypeNav?.IsSocial ?? false,
            c.DepartmentId, departmentName = c.Department?.Name, departmentAddress = c.Department?.Address, departmentPrefix = c.Department?.NumberPrefix,
            c.SignerId, signerName = c.Signer?.FullName, signerPosition = c.Signer?.Position,
            // Актуальная сумма с учётом корректировок
            TotalAmount = c.Acts.Any()
                ? c.Acts.OrderByDescending(a => a.ActDate)
                    .Select(a => a.Corrections.OrderByDescending(ac => ac.CorrectionDate).Select(ac => (decimal?)ac.CorrectedTotalAmount).FirstOrDefault() ?? a.TotalAmount)
                    .FirstOrDefault()
                : c.TotalAmount,
            status = c.Status.ToString(), c.Notes, c.CreatedAt,
            c.ServiceStartDate, c.ServiceEndDate,
            workflow = c.Workflow != null ? new { printedAt = c.Workflow.PrintedAt, signedAt = c.Workflow.SignedAt, scannedAt = c.Workflow.ScannedAt } : null,
            // Услуги договора
            items = c.Items.Select(i => new { i.Id, i.ServiceId, i.ServiceName, i.Quantity, i.UnitPrice }),
            // Акты с полями корректировки для warning о просрочке оплаты
            acts = c.Acts.Select(a => new
            {
                a.Id, a.ActNumber, a.ActDate, a.ClosingDate, a.TotalAmount, Status = a.Status,
                // Актуальная сумма = из последней корректировки или исходная
                ActualTotal = a.Corrections.OrderByDescending(ac => ac.CorrectionDate).Select(ac => (decimal?)ac.CorrectedTotalAmount).FirstOrDefault() ?? a.TotalAmount,
                // Сумма возврата из последней корректировки
                TotalRefund = a.Corrections.OrderByDescending(ac => ac.CorrectionDate).Select(ac => (decimal?)ac.RefundAmount).FirstOrDefault() ?? 0,
                items = a.Items.Select(ai => new { ai.Id, ai.ServiceId, ai.ServiceName, ai.Quantity, ai.UnitPrice, ai.OriginalUnitPrice, ai.DiscountPercentage }),
                corrections = a.Corrections.OrderByDescending(ac => ac.CorrectionDate).Select(ac => new
                {
                    ac.Id, ac.CorrectionNumber, ac.CorrectionDate, ac.ClosingDate, ac.Reason, ac.Notes,
                    ac.OriginalTotalAmount, ac.CorrectedTotalAmount, ac.RefundAmount,
                    items = ac.Items.Select(ci => new { ci.Id, ci.ActItemId, ci.ServiceId, ci.ServiceName, ci.PaidQuantity, ci.ActualQuantity, ci.ReturnQuantity, ci.UnitPrice, ci.OriginalAmount, ci.CorrectedAmount, ci.RefundAmount })
                })
            })
        }));
    }

    /// <summary>
    /// Returns the loaded entity graph itself rather than a projection. An unknown id and a
    /// soft-deleted contract both give 404.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var contract = await _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.ContractTypeNav)
            .Include(c => c.Department)
            .Include(c => c.Signer)
            .Include(c => c.Workflow)
            .Include(c => c.Items)
            .Include(c => c.Acts).ThenInclude(a => a.Items)
            .Include(c => c.Acts).ThenInclude(a => a.Corrections).ThenInclude(ac => ac.Items)
            .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted);

        return contract == null ? NotFound() : Ok(contract);
    }

    // Получить следующий номер договора для отдела
    [HttpGet("next-number/{departmentId}")]
    public async Task<IActionResult> GetNextNumber(Guid departmentId)
    {
        var dept = await _db.Departments.FindAsync(departmentId);
        if (dept == null) return NotFound();

        // This only reads. The number is not reserved or stored, and Create computes it again when
        // its request leaves the number blank.
        var number = await GenerateNextContractNumberAsync(dept);
        return Ok(new { number, prefix = dept.NumberPrefix ?? "" });
    }

    // Вспомогательный метод: генерация следующего номера
    private async Task<string> GenerateNextContractNumberAsync(Department dept)
    {
        // Department settings fall back to defaults: no prefix, prefix at the start, numbering
        // from 1, and four digits when the stored start or digit count is zero or negative.
        var prefix = dept.NumberPrefix ?? "";
        // Only "Start" and "End" are recognised below. Any other position with a non-empty prefix
        // skips the prefix filter, parses whole numbers and returns a bare number.
        var position = string.IsNullOrWhiteSpace(dept.NumberPrefixPosition) ? "Start" : dept.NumberPrefixPosition;
        var startNum = dept.ContractNumberStart > 0 ? dept.ContractNumberStart : 1;
        var digits = dept.ContractNumberDigits > 0 ? dept.ContractNumberDigits : 4;

        // Получаем все существующие номера для этого отдела с тем же префиксом
        var existingQuery = _db.Contracts
            .Where(c => c.DepartmentId == dept.Id && c.ContractNumber != null && !c.IsDeleted);

        // The prefix filter keeps numbers shaped like "ДР-..." for Start or "...-ДР" for End, so
        // numbers with another prefix in the same department do not raise the maximum.
        if (!string.IsNullOrEmpty(prefix))
        {
            if (position == "Start")
                existingQuery = existingQuery.Where(c => c.ContractNumber!.StartsWith(prefix + "-"));
            else if (position == "End")
                existingQuery = existingQuery.Where(c => c.ContractNumber!.EndsWith("-" + prefix));
        }

        // Matching numbers are pulled into memory because their numeric part is parsed in C#, not
        // in the query.
        var existingNumbers = await existingQuery
            .Select(c => c.ContractNumber!)
            .ToListAsync();

        // Парсим числовые части и находим макс
        int maxNum = 0;
        // Numbers whose numeric part does not parse as an int are ignored, so a value such as
        // "0042a" never affects the result. An empty list leaves maxNum at 0.
        foreach (var num in existingNumbers)
        {
            if (string.IsNullOrEmpty(num)) continue;

            string numPart;
            if (!string.IsNullOrEmpty(prefix) && position == "Start")
            {
                // "ДР-0042" → "0042"
                var dashIdx = num.IndexOf('-');
                numPart = dashIdx >= 0 ? num.Substring(dashIdx + 1) : num;
            }
            else if (!string.IsNullOrEmpty(prefix) && position == "End")
            {
                // "0042-ДР" → "0042"
                var dashIdx = num.LastIndexOf('-');
                numPart = dashIdx >= 0 ? num.Substring(0, dashIdx) : num;
            }
            else
            {
                // Without a recognised prefix the whole number must parse, so "12/A" is skipped
                // while "0042" counts as 42.
                numPart = num;
            }

            if (int.TryParse(numPart, out int n) && n > maxNum)
                maxNum = n;
        }

        // Следующий номер
        int nextNum = maxNum >= startNum ? maxNum + 1 : startNum;

        // The next number is the maximum plus one, but never below startNum. A maximum of 42 with
        // start 1 gives 43, and a maximum of 5 with start 100 gives 100. The D{digits} format pads
        // with leading zeros, so 43 with 4 digits becomes "0043", but it does not truncate, so
        // 12345 stays five digits.
        var numberStr = nextNum.ToString($"D{digits}");

        // Собираем номер
        if (!string.IsNullOrEmpty(prefix) && position == "Start")
            return $"{prefix}-{numberStr}";            // "ДР-0043"
        else if (!string.IsNullOrEmpty(prefix) && position == "End")
            return $"{numberStr}-{prefix}";            // "0043-ДР"
        
        // Reached when there is no prefix or the position is not recognised.
        return numberStr;                              // "0043"
    }

    /// <summary>
    /// Requires create_contracts. Builds a Draft contract from the request, adds its items and an
    /// empty workflow row, and saves all of them in one SaveChangesAsync before writing the audit
    /// entry.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateContractRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "create_contracts"))
            return Forbid();

        // Подгружаем отдел для автонумерации
        var dept = req.DepartmentId.HasValue
            ? await _db.Departments.FindAsync(req.DepartmentId.Value)
            : null;

        // Если номер не передан — генерируем автоматически
        var number = req.ContractNumber;
        // Automatic numbering needs both a blank number and a department that was found. Without a
        // department, the number is stored exactly as sent, which may be null or blank.
        if (string.IsNullOrWhiteSpace(number) && dept != null)
        {
            number = await GenerateNextContractNumberAsync(dept);
        }

        // Service dates pass through ToUniversalTime, so a value of unspecified kind is treated as
        // the server's local time.
        var contract = new Contract
        {
            ClientId = req.ClientId,
            ContractNumber = number,
            ContractTypeId = req.ContractTypeId,
            DepartmentId = req.DepartmentId,
            SignerId = req.SignerId,
            Notes = req.Notes,
            CreatedByUserId = UserId,
            Status = ContractStatus.Draft,
            ServiceStartDate = req.ServiceStartDate?.ToUniversalTime(),
            ServiceEndDate = req.ServiceEndDate?.ToUniversalTime(),
        };

        // A null item list is allowed and leaves the contract with no items.
        if (req.Items != null)
        {
            foreach (var item in req.Items)
            {
                contract.Items.Add(new ContractItem
                {
                    ServiceId = item.ServiceId,
                    ServiceName = item.ServiceName,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice
                });
            }
        }

        // Quantity times UnitPrice summed over items: 2 × 1500 + 1 × 700 gives 3700, and no items
        // give 0. Update never recomputes this value.
        contract.TotalAmount = contract.Items.Sum(i => i.Quantity * i.UnitPrice);

        _db.Contracts.Add(contract);

        // Creates the workflow row, keyed by ContractId, that UpdateWorkflow and GenerateDocuments
        // later stamp.
        _db.ContractWorkflows.Add(new ContractWorkflow { ContractId = contract.Id });

        await _db.SaveChangesAsync();
        await _audit.LogAsync(UserId, UserName, "Create", "Contract", contract.Id.ToString(), contract.ContractNumber);
        return Ok(new { id = contract.Id, contractNumber = contract.ContractNumber });
    }

    /// <summary>
    /// Partial update: each field changes only when the request carries it, so null means "leave as
    /// is" and no field can be cleared here. Items and TotalAmount are not touched.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateContractRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "edit_contracts"))
            return Forbid();

        var contract = await _db.Contracts.FindAsync(id);
        if (contract == null || contract.IsDeleted) return NotFound();

        if (req.ContractNumber != null) contract.ContractNumber = req.ContractNumber;
        if (req.ContractTypeId.HasValue) contract.ContractTypeId = req.ContractTypeId;
        if (req.DepartmentId.HasValue) contract.DepartmentId = req.DepartmentId;
        if (req.SignerId.HasValue) contract.SignerId = req.SignerId;
        if (req.Notes != null) contract.Notes = req.Notes;
        // Status arrives as the integer value of ContractStatus.
        if (req.Status.HasValue) contract.Status = (ContractStatus)req.Status.Value;
        if (req.ServiceStartDate.HasValue) contract.ServiceStartDate = req.ServiceStartDate.Value.ToUniversalTime();
        if (req.ServiceEndDate.HasValue) contract.ServiceEndDate = req.ServiceEndDate.Value.ToUniversalTime();

        await _db.SaveChangesAsync();
        await _audit.LogAsync(UserId, UserName, "Update", "Contract", contract.Id.ToString(), contract.ContractNumber);
        return Ok(contract);
    }

    /// <summary>
    /// Marks the contract Cancelled with a UTC timestamp and the given reason. A second cancel is
    /// refused with 400, so the first timestamp and reason are kept.
    /// </summary>
    [HttpPost("{id}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelContractRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "edit_contracts"))
            return Forbid();

        var contract = await _db.Contracts.FindAsync(id);
        if (contract == null || contract.IsDeleted) return NotFound();

        if (contract.Status == ContractStatus.Cancelled)
            return BadRequest(new { error = "Договор уже отменён" });

        contract.Status = ContractStatus.Cancelled;
        contract.CancelledAt = DateTime.UtcNow;
        contract.CancellationReason = req.Reason;

        await _db.SaveChangesAsync();
        // The reason is also appended to the details of the audit entry.
        await _audit.LogAsync(UserId, UserName, "Cancel", "Contract", contract.Id.ToString(), contract.ContractNumber, "Причина: " + req.Reason);
        return Ok(new { message = "Договор отменён", cancelledAt = contract.CancelledAt });
    }

    // Этапы договора: печать, подписание, сканирование
    [HttpPut("{id}/workflow")]
    public async Task<IActionResult> UpdateWorkflow(Guid id, [FromBody] WorkflowUpdateRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "edit_contracts"))
            return Forbid();

        var contract = await _db.Contracts.FindAsync(id);
        if (contract == null || contract.IsDeleted) return NotFound();

        // A contract may lack its workflow row, so one is added on demand. The assignment inside
        // Add keeps wf pointing at the new tracked row for the updates below.
        var wf = await _db.ContractWorkflows.FirstOrDefaultAsync(w => w.ContractId == id);
        if (wf == null) _db.ContractWorkflows.Add(wf = new ContractWorkflow { ContractId = id });

        // Each stage is set only when its date is sent, and it records the caller as the user who
        // performed it. Sending a stage again overwrites both the date and the user, and no stage
        // can be reset to null.
        if (req.PrintedAt.HasValue) { wf.PrintedAt = req.PrintedAt.Value.ToUniversalTime(); wf.PrintedByUserId = UserId; }
        if (req.SignedAt.HasValue) { wf.SignedAt = req.SignedAt.Value.ToUniversalTime(); wf.SignedByUserId = UserId; }
        if (req.ScannedAt.HasValue) { wf.ScannedAt = req.ScannedAt.Value.ToUniversalTime(); wf.ScannedByUserId = UserId; }

        await _db.SaveChangesAsync();
        await _audit.LogAsync(UserId, UserName, "UpdateWorkflow", "Contract", contract.Id.ToString(), contract.ContractNumber);
        return Ok(new { printedAt = wf.PrintedAt, signedAt = wf.SignedAt, scannedAt = wf.ScannedAt });
    }

    /// <summary>
    /// Removes the contract's completion acts together with their loaded items and sets IsDeleted
    /// on the contract, with both committed by one SaveChangesAsync. The contract row itself stays,
    /// and the IsDeleted filters elsewhere hide it.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "edit_contracts"))
            return Forbid();

        var contract = await _db.Contracts.FindAsync(id);
        if (contract == null) return NotFound();

        // Удаляем связанные акты
        var acts = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Where(a => a.ContractId == id)
            .ToListAsync();
        if (acts.Count > 0)
            _db.WorkCompletionActs.RemoveRange(acts);

        // Мягкое удаление: только меняем флаг
        contract.IsDeleted = true;
        await _db.SaveChangesAsync();
        await _audit.LogAsync(UserId, UserName, "Delete", "Contract", contract.Id.ToString(), contract.ContractNumber);
        return NoContent();
    }

    /// <summary>
    /// Regenerates the contract's paper set. It drops previously generated files, renders the
    /// contract, the latest act if there is one and a medical card when needed, records a MEDCARD
    /// consent if the client has none for this year, stamps the print stage, and then saves and
    /// writes the audit entry. Any exception, including one raised by the permission lookup,
    /// becomes a 500 response.
    /// </summary>
    [HttpPost("{id}/generate-documents")]
    public async Task<IActionResult> GenerateDocuments(Guid id)
    {
        Console.WriteLine($"[GenerateDocuments] START id={id}");

        try
        {
            if (!await _permissionService.HasPermissionAsync(UserId, "generate_documents"))
                return Forbid();

            Console.WriteLine("[GenerateDocuments] Permission OK, loading contract...");
            var contract = await _db.Contracts
                .Include(c => c.Client)
                .Include(c => c.ContractTypeNav)
                .Include(c => c.Signer)
                .Include(c => c.Department)
                .Include(c => c.Items)
                .FirstOrDefaultAsync(x => x.Id == id);
            // One 404 covers both an unknown id and a contract whose Client did not load.
            if (contract?.Client == null) return NotFound();

            Console.WriteLine($"[GenerateDocuments] Contract loaded: {contract.ContractNumber}, Dept={contract.Department?.NumberPrefix}");

            bool isSocial = contract.ContractTypeNav?.IsSocial ?? false;

            // Папка клиента: uploads/{clientId}/
            var currentDir = Directory.GetCurrentDirectory();
            // Files live in a per-client folder under the process's current directory, created if
            // missing. safeNumber replaces each character that is invalid in a file name with an
            // underscore, so "12/A" becomes "12_A", and a null number gives an empty string.
            var uploadsDir = Path.Combine(currentDir, "uploads", contract.ClientId.ToString());
            Directory.CreateDirectory(uploadsDir);
            // Номер договора в имени файла — без разделителей пути
            var safeNumber = string.Join("_", (contract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()));

            // Удаляем старые файлы generated для этого договора перед генерацией новых
            var oldGenerated = await _db.Documents
                .Where(d => d.ContractId == contract.Id &&
                           (d.Category == "generated" || d.Category == "consent-generated" ||
                            d.Category == "act-generated" ||
                            d.Category == "ids-generated" || d.Category == "medcard-generated"))
                .ToListAsync();
            // A stored path counts as absolute when it contains ":" or starts with "/"; otherwise
            // it is taken relative to this client's folder. A file already gone from disk is
            // skipped, not treated as an error.
            foreach (var old in oldGenerated)
            {
                var oldPath = old.FilePath.Contains(":") || old.FilePath.StartsWith("/")
                    ? old.FilePath
                    : Path.Combine(uploadsDir, old.FilePath);
                if (System.IO.File.Exists(oldPath)) System.IO.File.Delete(oldPath);
            }
            // The old rows are removed and saved at once, before any generation, so they stay
            // removed even if a later step throws.
            _db.Documents.RemoveRange(oldGenerated);
            await _db.SaveChangesAsync();

            // Передаём ключ отделения для адаптации документов под тип отделения
            var deptKey = contract.Department?.NumberPrefix == "ДР" ? "children"
                : contract.Department?.NumberPrefix == "МС" ? "mobile"
                : "adults";

            // === 1. ДОГОВОР (docx) ===
            Console.WriteLine("[GenerateDocuments] Loading act items...");
            // The latest act by ActDate supplies the items for the contract template. actItems
            // stays null when there is no act or the act has no items, and the generator receives
            // it that way.
            var act = await _db.WorkCompletionActs
                .Include(a => a.Items)
                .OrderByDescending(a => a.ActDate)
                .FirstOrDefaultAsync(a => a.ContractId == contract.Id);
            var actItems = act?.Items != null && act.Items.Any()
                ? act.Items.ToList()
                : null;

            Console.WriteLine($"[GenerateDocuments] Generating contract docx (isSocial={isSocial}, deptKey={deptKey})...");
            // The null-forgiving Client is backed by the 404 check above.
            var docxBytes = await _docGen.GenerateContract(
                contract, contract.Client!, contract.Signer, contract.Department,
                contract.Items.ToList(), actItems, isSocial);

            Console.WriteLine($"[GenerateDocuments] Contract docx generated ({docxBytes.Length} bytes)");

            // Сохраняем docx
            var contractFileName = $"contract_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
            // File names combine the document kind, safeNumber and the local time formatted as
            // yyyyMMdd_HHmmss.
            var contractPath = Path.Combine(uploadsDir, contractFileName);
            await System.IO.File.WriteAllBytesAsync(contractPath, docxBytes);

            // FilePath is stored as the full path built from the current directory, so the ":" and
            // "/" test treats it as absolute on later runs. FileSizeKB is bytes divided by 1024 as
            // a decimal, so 20480 bytes give 20.
            _db.Documents.Add(new Document
            {
                ClientId = contract.ClientId,
                ContractId = contract.Id,
                Category = "generated",
                FileName = contractFileName,
                OriginalFileName = contractFileName,
                FilePath = contractPath,
                FileSizeKB = new FileInfo(contractPath).Length / 1024m,
                MimeType = DocxMime,
                CreatedByUserId = UserId
            });

            // === 1б. АКТ (docx) ===
            string? actFileName = null;
            // The act document is produced only when an act exists. An act without items is
            // rendered with an empty list.
            if (act != null)
            {
                Console.WriteLine("[GenerateDocuments] Generating act docx...");
                var actBytes = await _docGen.GenerateAct(
                    contract, act, contract.Client!, contract.Signer, contract.Department,
                    actItems ?? new List<ActItem>(), isSocial);

                Console.WriteLine($"[GenerateDocuments] Act docx generated ({actBytes.Length} bytes)");

                actFileName = $"act_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
                var actDocPath = Path.Combine(uploadsDir, actFileName);
                await System.IO.File.WriteAllBytesAsync(actDocPath, actBytes);

                _db.Documents.Add(new Document
                {
                    ClientId = contract.ClientId,
                    ContractId = contract.Id,
                    Category = "act-generated",
                    FileName = actFileName,
                    OriginalFileName = actFileName,
                    FilePath = actDocPath,
                    FileSizeKB = new FileInfo(actDocPath).Length / 1024m,
                    MimeType = DocxMime,
                    CreatedByUserId = UserId
                });
            }

            // === 1в. МЕДКАРТА (MEDCARD) — генерируем на текущий год, если ещё нет ===
            Console.WriteLine($"[GenerateDocuments] Checking medcard for current year...");
            var currentYear = DateTime.UtcNow.Year;
            // True when the client already holds an active, unrevoked MEDCARD consent dated in the
            // current UTC year. It decides below whether a new consent is recorded.
            var hasActiveMedcard = await _db.Consents
                .AnyAsync(cn => cn.ClientId == contract.ClientId 
                            && cn.ConsentType == "MEDCARD" 
                            && cn.IsActive 
                            && cn.RevokedAt == null
                            && cn.ConsentDate.Year == currentYear);

            // Проверяем, есть ли уже документ на медкарту в этом году
            var existingMedcardDoc = await _db.Documents
                .Where(d => d.ClientId == contract.ClientId 
                         && d.ContractId != contract.Id
                         && d.Category == "medcard-generated"
                         && d.CreatedAt.Year == currentYear)
                .OrderByDescending(d => d.CreatedAt)
                .FirstOrDefaultAsync();

            // existingMedcardDoc looks only at the client's other contracts, because this
            // contract's own medcard-generated rows were removed above. A match from this year
            // means no new card is rendered, and the response then reports "medcard (reused)".
            string? medFileName = null;
            if (existingMedcardDoc == null)
            {
                var medCardBytes = await _docGen.GenerateMedCard(contract, contract.Client!, contract.Signer, contract.Department);
                Console.WriteLine($"[GenerateDocuments] Medcard docx generated ({medCardBytes.Length} bytes)");

                medFileName = $"medcard_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
                var medPath = Path.Combine(uploadsDir, medFileName);
                await System.IO.File.WriteAllBytesAsync(medPath, medCardBytes);

                _db.Documents.Add(new Document
                {
                    ClientId = contract.ClientId,
                    ContractId = contract.Id,
                    Category = "medcard-generated",
                    FileName = medFileName,
                    OriginalFileName = medFileName,
                    FilePath = medPath,
                    FileSizeKB = new FileInfo(medPath).Length / 1024m,
                    MimeType = DocxMime,
                    CreatedByUserId = UserId
                });
            }
            else
            {
                Console.WriteLine($"[GenerateDocuments] Medcard already exists for {currentYear}, skipping generation.");
            }

            // === 2. СОГЛАСИЕ НА МЕДКАРТУ (если отсутствует — создаём фиксацию факта подписания) ===
            if (!hasActiveMedcard)
            {
                // ConsentDate and IsActive are not set here, so they keep whatever the Consent
                // model gives a new instance.
                _db.Consents.Add(new Consent
                {
                    ClientId = contract.ClientId,
                    ConsentType = "MEDCARD",
                    Method = "PaperSigned",
                    CreatedByUserId = UserId
                });
            }

            // Обновляем рабочий процесс: печать
            var wf = await _db.ContractWorkflows.FirstOrDefaultAsync(w => w.ContractId == contract.Id);
            // Printing is stamped only once: a PrintedAt already set by UpdateWorkflow or an
            // earlier run is kept. A contract without a workflow row gets no stamp and no new row.
            if (wf != null && wf.PrintedAt == null)
            {
                wf.PrintedAt = DateTime.UtcNow;
                wf.PrintedByUserId = UserId;
            }

            Console.WriteLine("[GenerateDocuments] Saving to DB...");
            // One save commits the new Document rows, the consent and the print stamp together;
            // the files were already written to disk before it.
            await _db.SaveChangesAsync();
            await _audit.LogAsync(UserId, UserName, "GenerateDocuments", "Contract", contract.Id.ToString(), contract.ContractNumber);

            Console.WriteLine("[GenerateDocuments] DONE");
            // The files array holds null for the act when the contract has no act.
            return Ok(new { message = "Documents generated", files = new[] { contractFileName, actFileName, medFileName ?? "medcard (reused)" } });
        }
        catch (Exception ex)
        {
            // The full exception goes to the console, while the client receives only its message.
            Console.WriteLine($"[GenerateDocuments] ERROR: {ex}");
            return StatusCode(500, new { error = "Ошибка генерации: " + ex.Message });
        }
    }

    /// <summary>
    /// Скачать пакет документов договора.
    /// scope: all (default) = все docs, contract = только договор(ы), act = только акт(ы),
    ///       act-correction = только корректировки актов
    /// format: html (default) / pdf = объединённый PDF | zip/docx/doc = архив с файлами
    /// Имя файла: "{Фамилия}_{Тип}_{Номер}_{Дата}.{ext}"
    ///   Например: "Иванов_Договор_0043_27.04.2026.pdf"
    /// </summary>
    [HttpGet("{id}/download-package")]
    public async Task<IActionResult> DownloadPackage(Guid id, [FromQuery] string format = "html", [FromQuery] string scope = "all")
    {
        // Before packing, the stored contract and act files are regenerated so they reflect
        // current data and the latest corrections. The Document rows chosen by scope are then
        // bundled in the requested format.
        var contract = await _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.ContractTypeNav)
            .Include(c => c.Signer)
            .Include(c => c.Items)
            .Include(c => c.Department)
            .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted);
        if (contract == null) return NotFound();

        bool isSocial = contract.ContractTypeNav?.IsSocial ?? false;
        // Relative stored paths are resolved against this uploads root in the two bundling
        // methods, while GenerateDocuments resolves them against the client folder.
        var uploadsBaseDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        var uploadsDir = Path.Combine(uploadsBaseDir, contract.ClientId.ToString());
        Directory.CreateDirectory(uploadsDir);
        var safeNumber = string.Join("_", (contract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()));

        // Договор перегенерируется для всех scope, кроме "act"; акт — для всех, кроме "contract"
        bool needContractGenerate = scope != "act";
        // Scope strings are compared case-sensitively. "all", "act-correction" and any unknown
        // value regenerate both documents, "contract" regenerates only the contract and "act" only
        // the act.
        bool needActGenerate = scope != "contract";

        // The newest act is read without tracking because it is only passed to the generators.
        var act = await _db.WorkCompletionActs.AsNoTracking()
            .Include(a => a.Items)
            .Where(a => a.ContractId == id)
            .OrderByDescending(a => a.ActDate)
            .FirstOrDefaultAsync();

        // Актуальная перегенерация договора
        if (needContractGenerate && contract.Client != null)
        {
            // Here an act with no items passes an empty list, and no act at all passes null.
            var actItems = act?.Items?.ToList();
            var contractBytes = await _docGen.GenerateContract(
                contract, contract.Client!, contract.Signer, contract.Department,
                contract.Items.ToList(), actItems, isSocial);

            var contractFileName = $"contract_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
            var contractPath = Path.Combine(uploadsDir, contractFileName);
            await System.IO.File.WriteAllBytesAsync(contractPath, contractBytes);

            // Обновляем существующий документ договора или добавляем новый
            var existingContract = await _db.Documents
                .FirstOrDefaultAsync(d => d.ContractId == contract.Id && d.Category == "generated");
            // The first Document row of category "generated" is reused in place. Its old file is
            // deleted when the path differs and the file still exists, and the row is pointed at
            // the new file with CreatedAt reset to now. Only when no such row exists is a new one
            // added.
            if (existingContract != null)
            {
                if (!string.IsNullOrWhiteSpace(existingContract.FilePath) && existingContract.FilePath != contractPath && System.IO.File.Exists(existingContract.FilePath))
                    System.IO.File.Delete(existingContract.FilePath);

                existingContract.FileName = contractFileName;
                existingContract.OriginalFileName = contractFileName;
                existingContract.FilePath = contractPath;
                existingContract.FileSizeKB = new FileInfo(contractPath).Length / 1024m;
                existingContract.MimeType = DocxMime;
                existingContract.CreatedAt = DateTime.UtcNow;
            }
            else
            {
                _db.Documents.Add(new Document
                {
                    ClientId = contract.ClientId,
                    ContractId = contract.Id,
                    Category = "generated",
                    FileName = contractFileName,
                    OriginalFileName = contractFileName,
                    FilePath = contractPath,
                    FileSizeKB = new FileInfo(contractPath).Length / 1024m,
                    MimeType = DocxMime,
                    CreatedByUserId = UserId
                });
            }
        }

        // Актуальная перегенерация акта (чтобы подхватить последние корректировки)
        if (needActGenerate && contract.Client != null && act != null)
        {
            // act.Items comes from the Include above, so the act template always receives a list
            // here.
            var actBytes = await _docGen.GenerateAct(
                contract, act, contract.Client!, contract.Signer, contract.Department,
                act.Items.ToList(), isSocial);

            var actFileName = $"act_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
            var actPath = Path.Combine(uploadsDir, actFileName);
            await System.IO.File.WriteAllBytesAsync(actPath, actBytes);

            // Обновляем существующий act-generated или добавляем свежий
            var existingAct = await _db.Documents
                .FirstOrDefaultAsync(d => d.ContractId == contract.Id && d.Category == "act-generated");
            // Same in-place replacement as for the contract, applied to the first act-generated
            // row.
            if (existingAct != null)
            {
                if (!string.IsNullOrWhiteSpace(existingAct.FilePath) && existingAct.FilePath != actPath && System.IO.File.Exists(existingAct.FilePath))
                    System.IO.File.Delete(existingAct.FilePath);

                existingAct.FileName = actFileName;
                existingAct.OriginalFileName = actFileName;
                existingAct.FilePath = actPath;
                existingAct.FileSizeKB = new FileInfo(actPath).Length / 1024m;
                existingAct.MimeType = DocxMime;
                existingAct.CreatedAt = DateTime.UtcNow;
            }
            else
            {
                _db.Documents.Add(new Document
                {
                    ClientId = contract.ClientId,
                    ContractId = contract.Id,
                    Category = "act-generated",
                    FileName = actFileName,
                    OriginalFileName = actFileName,
                    FilePath = actPath,
                    FileSizeKB = new FileInfo(actPath).Length / 1024m,
                    MimeType = DocxMime,
                    CreatedByUserId = UserId
                });
            }
        }

        // Saves the regenerated rows before they are queried back below.
        await _db.SaveChangesAsync();

        // Собираем документы по scope
        var allDocsQuery = _db.Documents
            .Where(d => d.ContractId == id);

        // Scope "contract" also brings in the medical card. "all" and unknown scopes apply no
        // category filter, so every document of the contract, including scans and uploads, goes on
        // to the chosen format.
        if (scope == "contract")
            allDocsQuery = allDocsQuery.Where(d => d.Category == "generated" || d.Category == "medcard-generated");
        else if (scope == "act")
            allDocsQuery = allDocsQuery.Where(d => d.Category == "act-generated");
        else if (scope == "act-correction")
            allDocsQuery = allDocsQuery.Where(d => d.Category == "act-correction-generated");

        var documents = await allDocsQuery.ToListAsync();

        // Тип пакета для имени файла
        string FilePrefix()
        {
            // This label is used only in the PDF file name; the ZIP always uses "Пакет".
            return scope switch
            {
                "contract" => "Договор",
                "act" => "Акт",
                "act-correction" => "КорректировкаАкта",
                _ => "Пакет"
            };
        }

        // Формат: ZIP (для Word/мобильных) или PDF/HTML (для веб)
        switch (format.ToLowerInvariant())
        {
            // The format is lowercased first, so "ZIP" and "Docx" match. Anything other than zip,
            // docx or doc, including the default html, produces the merged PDF.
            case "zip":
            case "docx":
            case "doc":
                return await DownloadZipPackage(contract, documents, uploadsBaseDir);
            case "pdf":
            case "html":
            default:
                return await DownloadMergedPdf(contract, documents, uploadsBaseDir, FilePrefix());
        }
    }

    // Имя файла для скачивания: {Фамилия}_{Тип}_{НомерДоговора}_{Дата}.{ext}
    private string BuildDownloadFileName(Contract contract, string prefix, string extension)
    {
        // A missing client gives an empty surname, so the name then starts with "_". Only letters,
        // digits and spaces survive, so a hyphenated surname loses its hyphen and a two-word one
        // is joined with "_".
        var clientName = contract.Client?.LastName ?? "";
        // Оставляем в фамилии только буквы, цифры и пробелы; пробелы заменяем на "_"
        var lastName = new string(clientName.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim();
        lastName = lastName.Replace(" ", "_");
        var contractDate = contract.ContractDate.ToString("dd.MM.yyyy");
        // ContractNumber is inserted unchanged, unlike the safeNumber used in stored file names,
        // and the contract date is written as dd.MM.yyyy.
        return $"{lastName}_{prefix}_{contract.ContractNumber}_{contractDate}.{extension}";
    }

    // ============================================================
    // PDF — объединённый пакет из сконвертированных документов
    // ============================================================
    private async Task<IActionResult> DownloadMergedPdf(Contract contract, List<Document> documents, string uploadsBaseDir, string filePrefix = "Пакет")
    {
        // Only the five listed categories are packed, in the order contract, consents, acts, act
        // corrections, medical card; other categories such as scans are left out. OrderBy is
        // stable, so documents within one category keep their query order.
        var orderedCategories = new[] { "generated", "consent-generated", "act-generated", "act-correction-generated", "medcard-generated" };
        var ordered = documents
            .Where(d => d.Category != "ids-generated")
            .Where(d => Array.IndexOf(orderedCategories, d.Category) >= 0)
            .OrderBy(d => Array.IndexOf(orderedCategories, d.Category))
            .ToList();

        var pdfParts = new List<byte[]>();
        foreach (var doc in ordered)
        {
            // Relative paths are resolved against the uploads root, and files missing from disk
            // are skipped without error.
            var fullPath = doc.FilePath.Contains(":") || doc.FilePath.StartsWith("/")
                ? doc.FilePath
                : Path.Combine(uploadsBaseDir, doc.FilePath);

            if (!System.IO.File.Exists(fullPath)) continue;
            var docBytes = await System.IO.File.ReadAllBytesAsync(fullPath);

            // PDFs are taken as they are. docx, html, htm and files without an extension are
            // converted to PDF, with no extension treated as docx. Any other extension is skipped.
            var ext = Path.GetExtension(fullPath).TrimStart('.').ToLowerInvariant();
            try
            {
                if (ext == "pdf")
                {
                    pdfParts.Add(docBytes);
                }
                else if (ext is "docx" or "html" or "htm" or "")
                {
                    var pdfBytes = await _conv.ConvertAsync(docBytes, ext is "docx" or "" ? "docx" : ext, "pdf");
                    pdfParts.Add(pdfBytes);
                }
            }
            catch (Exception ex)
            {
                // One failed conversion ends the request with 500 and discards the parts already
                // converted.
                return StatusCode(500, new { error = $"PDF generation failed: {ex.Message}" });
            }
        }

        // Gives 404 when nothing usable remains, for example when every file was missing or had an
        // unsupported extension.
        if (pdfParts.Count == 0)
            return NotFound(new { error = "Нет документов для формирования пакета." });

        // A single part is returned as is, without going through PdfMerger.
        var mergedPdf = pdfParts.Count == 1 ? pdfParts[0] : PdfMerger.Merge(pdfParts);
        var fileName = BuildDownloadFileName(contract, filePrefix, "pdf");

        return File(mergedPdf, "application/pdf", fileName);
    }

    // ZIP — пакет из docx файлов (для Word/мобильных приложений)

    private async Task<IActionResult> DownloadZipPackage(Contract contract, List<Document> documents, string uploadsBaseDir)
    {
        // The archive is built in memory with leaveOpen set, so the MemoryStream survives the
        // archive's disposal. ToArray runs after the using block ends because the archive writes
        // its central directory when disposed.
        using var memoryStream = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            // The first pass copies every other document to the archive root under
            // OriginalFileName, falling back to FileName, and skips files missing from disk.
            // Documents follow the query order, not the PDF category order.
            foreach (var doc in documents)
            {
                // Исключаем ИДС — он подписывается отдельно на бумаге; сканы и подписанные — ниже, в scans/
                if (doc.Category == "ids-generated" || doc.Category == "scan" || doc.Category == "signed") continue;

                var fullPath = doc.FilePath.Contains(":") || doc.FilePath.StartsWith("/")
                    ? doc.FilePath
                    : Path.Combine(uploadsBaseDir, doc.FilePath);

                if (!System.IO.File.Exists(fullPath)) continue;

                var fileName = doc.OriginalFileName ?? doc.FileName;
                var entry = archive.CreateEntry(fileName, System.IO.Compression.CompressionLevel.Optimal);
                using var entryStream = entry.Open();
                using var fileStream = System.IO.File.OpenRead(fullPath);
                await fileStream.CopyToAsync(entryStream);
            }

            // Скан/подписанный документ
            var scans = documents.Where(d => d.Category == "scan" || d.Category == "signed").ToList();
            // The second pass places scan and signed documents under the scans/ folder of the
            // archive, again skipping files missing from disk.
            foreach (var scan in scans)
            {
                var scanPath = scan.FilePath.Contains(":") || scan.FilePath.StartsWith("/")
                    ? scan.FilePath
                    : Path.Combine(uploadsBaseDir, scan.FilePath);

                if (System.IO.File.Exists(scanPath))
                {
                    var scanName = "scans/" + (scan.OriginalFileName ?? scan.FileName);
                    var entry = archive.CreateEntry(scanName, System.IO.Compression.CompressionLevel.Optimal);
                    using var entryStream = entry.Open();
                    using var fileStream = System.IO.File.OpenRead(scanPath);
                    await fileStream.CopyToAsync(entryStream);
                }
            }
        }

        var bytes = memoryStream.ToArray();
        // The ZIP is always named with "Пакет", whatever the scope.
        var zipFileName = BuildDownloadFileName(contract, "Пакет", "zip");
        return File(bytes, "application/zip", zipFileName);
    }
}
