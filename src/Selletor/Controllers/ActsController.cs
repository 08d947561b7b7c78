/*
 * Handles work completion acts over HTTP: listing them, creating them from a request body or from
 * a contract, closing, deleting, recording actual quantities, and recording one refund correction
 * per act. Each changing action first checks a named permission through PermissionService, then
 * writes through SelletorDbContext, and then records an entry in AuditService. FromContract,
 * UpdateFact and CreateCorrection save the act first. Inside a try block they then build a .docx
 * with DocumentGeneratorService, write it under uploads/<ClientId> in the working directory, and
 * point the contract's "act-generated" Document row at the new file. If document generation fails,
 * the error is only printed to the console, and the act changes already saved stay in place. Act
 * numbers take the form ACT-NNNN and are counted separately for each client.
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

[ApiController]
[Route("api/selletor/acts")]
[Authorize]
public class ActsController : ControllerBase
{
    /// <summary>
    /// MIME type written into every Document row that the three generation paths create or update.
    /// </summary>
    private const string DocxMime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    private readonly SelletorDbContext _db;
    private readonly DocumentGeneratorService _docGen;
    private readonly PermissionService _permissionService;
    private readonly AuditService _audit;

    public ActsController(
        SelletorDbContext db,
        DocumentGeneratorService docGen,
        PermissionService permissionService,
        AuditService audit)
    {
        _db = db;
        _docGen = docGen;
        _permissionService = permissionService;
        _audit = audit;
    }

    /// <summary>
    /// The NameIdentifier claim is parsed as an int. A missing or non-numeric claim gives 0, and
    /// that 0 is then passed to permission checks and stored as CreatedByUserId.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;
    /// <summary>
    /// Used only for audit entries, with "Unknown" as the fallback when the Name claim is absent.
    /// </summary>
    private string UserName => User.FindFirstValue(ClaimTypes.Name) ?? "Unknown";

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] Guid? clientId)
    {
        // Items, corrections and correction items are loaded eagerly, so the serialized acts carry
        // the full nested data.
        var query = _db.WorkCompletionActs.Include(a => a.Items).Include(a => a.Corrections).ThenInclude(c => c.Items).AsQueryable();
        // Without clientId, acts of every client are returned.
        if (clientId.HasValue) query = query.Where(a => a.ClientId == clientId.Value);
        var items = await query.OrderByDescending(a => a.ActDate).ToListAsync();
        return Ok(items);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateActRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "create_acts"))
            return Forbid();

        Contract? contract = null;
        if (req.ContractId.HasValue)
        {
            // The referenced contract is only checked for existence. A missing one returns 400
            // before anything is written.
            contract = await _db.Contracts.FindAsync(req.ContractId.Value);
            if (contract == null)
                return BadRequest(new { error = "Указанный договор не найден" });
        }

        // The next number comes from parsing every existing number of this client after removing
        // "ACT-". Unparsable numbers count as 0, and DefaultIfEmpty makes the maximum 0 for a
        // client's first act. Example: ACT-0003 and ACT-0007 give a maximum of 7, so the new
        // number is ACT-0008.
        var last = (await _db.WorkCompletionActs.Where(a => a.ClientId == req.ClientId).Select(a => a.ActNumber).ToListAsync())
            .Select(n => int.TryParse(n.Replace("ACT-", ""), out var k) ? k : 0).DefaultIfEmpty().Max();
        // New acts start as Draft, with ActDate set to the current UTC time.
        var act = new WorkCompletionAct
        {
            ClientId = req.ClientId,
            ContractId = req.ContractId,
            ActNumber = $"ACT-{last + 1:D4}",
            ActDate = DateTime.UtcNow,
            Status = ActStatus.Draft,
            Notes = req.Notes,
            CreatedByUserId = UserId,
        };

        // A null Items list produces an act with no lines and a total of 0.
        if (req.Items != null)
        {
            foreach (var item in req.Items)
            {
                // Prices and the discount are copied exactly as the request sends them.
                act.Items.Add(new ActItem
                {
                    ServiceId = item.ServiceId,
                    ServiceName = item.ServiceName,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    OriginalUnitPrice = item.OriginalUnitPrice,
                    DiscountPercentage = item.DiscountPercentage,
                });
            }
        }

        act.TotalAmount = act.Items.Sum(i => i.Quantity * i.UnitPrice);

        _db.WorkCompletionActs.Add(act);
        await _db.SaveChangesAsync();

        // Runs after the save, so the audit entry records the persisted act's Id.
        await _audit.LogAsync(UserId, UserName, "Create", "Act", act.Id.ToString(), act.ActNumber,
            $"Сумма: {act.TotalAmount}");

        return Ok(act);
    }

    [HttpPost("from-contract/{contractId}")]
    public async Task<IActionResult> FromContract(Guid contractId)
    {
        // FromContract uses the same create_acts permission as Create.
        if (!await _permissionService.HasPermissionAsync(UserId, "create_acts"))
            return Forbid();

        // Load contract
        var contract = await _db.Contracts
            .Include(c => c.Client)
            .Include(c => c.ContractTypeNav)
            .Include(c => c.Signer)
            .Include(c => c.Department)
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.Id == contractId && !c.IsDeleted);

        // The query excludes soft-deleted contracts, so a deleted contract is reported the same
        // way as a missing one.
        if (contract == null)
            return BadRequest(new { error = "Договор не найден" });

        // A client is required because it is passed into document generation below.
        if (contract.Client == null)
            return BadRequest(new { error = "У договора нет клиента" });

        // If any act already references this contract, it is returned with created=false and no
        // new act or document is made. This makes repeated calls idempotent.
        var existingAct = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .FirstOrDefaultAsync(a => a.ContractId == contractId);
        if (existingAct != null)
            return Ok(new { act = existingAct, created = false });

        // Same per-client numbering as in Create.
        var last = (await _db.WorkCompletionActs.Where(a => a.ClientId == contract.ClientId).Select(a => a.ActNumber).ToListAsync())
            .Select(n => int.TryParse(n.Replace("ACT-", ""), out var k) ? k : 0).DefaultIfEmpty().Max();
        var act = new WorkCompletionAct
        {
            ClientId = contract.ClientId,
            ContractId = contract.Id,
            ActNumber = $"ACT-{last + 1:D4}",
            ActDate = DateTime.UtcNow,
            Status = ActStatus.Draft,
            CreatedByUserId = UserId,
        };

        // Lines are copied from the contract. OriginalUnitPrice equals the contract price and the
        // discount is 0.
        foreach (var item in contract.Items)
        {
            act.Items.Add(new ActItem
            {
                ServiceId = item.ServiceId,
                ServiceName = item.ServiceName,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                OriginalUnitPrice = item.UnitPrice,
                DiscountPercentage = 0
            });
        }
        act.TotalAmount = act.Items.Sum(i => i.Quantity * i.UnitPrice);

        _db.WorkCompletionActs.Add(act);
        // The act is committed before document generation, so a failure in the try block below
        // cannot undo it.
        await _db.SaveChangesAsync();

        // Auto-generate act document
        try
        {
            // A missing contract type counts as not social.
            var isSocial = contract.ContractTypeNav?.IsSocial ?? false;
            var docxBytes = await _docGen.GenerateAct(contract, act, contract.Client, contract.Signer, contract.Department, act.Items.ToList(), isSocial);

            // CreateDirectory does nothing when the client folder already exists.
            var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", act.ClientId.ToString());
            Directory.CreateDirectory(uploadsDir);

            // Splitting on invalid file-name characters and joining with "_" replaces each such
            // character. Example: "12/3" becomes "12_3", and a null number becomes an empty
            // segment.
            var safeNumber = string.Join("_", (contract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()));
            // The timestamp uses local time to the second. Two generations within the same second
            // produce the same name, which is why the delete below compares paths first.
            var fileName = $"act_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.docx";
            var fullPath = Path.Combine(uploadsDir, fileName);

            await System.IO.File.WriteAllBytesAsync(fullPath, docxBytes);

            // Replace existing auto-generated act document for this contract (if any)
            var existingDoc = await _db.Documents
                .FirstOrDefaultAsync(d => d.ContractId == contract.Id && d.Category == "act-generated");
            // Each contract has one reused "act-generated" row. A stored path that contains ":" or
            // starts with "/" is treated as absolute; any other path is resolved inside this
            // client's uploads folder.
            if (existingDoc != null)
            {
                // Delete old file from disk
                var oldFullPath = existingDoc.FilePath.Contains(":") || existingDoc.FilePath.StartsWith("/")
                    ? existingDoc.FilePath
                    : Path.Combine(uploadsDir, existingDoc.FilePath);
                // The equality check stops the code from deleting the file it has just written
                // when the old and new names match.
                if (oldFullPath != fullPath && System.IO.File.Exists(oldFullPath))
                    System.IO.File.Delete(oldFullPath);

                // The row is pointed at the new file and CreatedAt is refreshed, so it shows the
                // latest generation time.
                existingDoc.FileName = fileName;
                existingDoc.OriginalFileName = fileName;
                existingDoc.FilePath = fullPath;
                // The size is stored as decimal kilobytes. Example: 15360 bytes gives 15.
                existingDoc.FileSizeKB = new FileInfo(fullPath).Length / 1024m;
                existingDoc.MimeType = DocxMime;
                existingDoc.CreatedAt = DateTime.UtcNow;
            }
            else
            {
                // On the first generation for this contract, a new row is created instead.
                _db.Documents.Add(new Document
                {
                    ClientId = act.ClientId,
                    ContractId = contract.Id,
                    Category = "act-generated",
                    FileName = fileName,
                    OriginalFileName = fileName,
                    FilePath = fullPath,
                    FileSizeKB = new FileInfo(fullPath).Length / 1024m,
                    MimeType = DocxMime,
                    CreatedByUserId = UserId,
                });
            }

            // This second save commits only the document row changes. An exception here is caught,
            // and the act remains.
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Log but don't fail — act creation succeeded
            Console.WriteLine($"[FromContract] Document generation failed: {ex}");
        }

        // The audit entry is written whether or not the document step succeeded.
        await _audit.LogAsync(UserId, UserName, "Create", "Act", act.Id.ToString(), act.ActNumber,
            $"Из договора {contract.ContractNumber}; Сумма: {act.TotalAmount}");

        // created=true tells the caller a new act was made, as opposed to the existing act
        // returned earlier.
        return Ok(new { act, created = true });
    }

    [HttpPut("{id}/close")]
    public async Task<IActionResult> Close(Guid id)
    {
        // Closing requires the close_acts permission.
        if (!await _permissionService.HasPermissionAsync(UserId, "close_acts"))
            return Forbid();

        var act = await _db.WorkCompletionActs.FindAsync(id);
        if (act == null) return NotFound();

        // Require signed contract before closing act
        if (act.ContractId.HasValue)
        {
            // The signing check applies only to acts linked to a contract. Acts without a contract
            // close without it.
            var workflow = await _db.ContractWorkflows
                .FirstOrDefaultAsync(w => w.ContractId == act.ContractId.Value);
            // A missing workflow row counts as unsigned.
            if (workflow == null || workflow.SignedAt == null)
                return BadRequest(new { error = "Договор должен быть подписан перед закрытием акта" });
        }

        // Only the status changes here. The document is not regenerated, and an act that is
        // already closed can be closed again.
        act.Status = ActStatus.Closed;
        await _db.SaveChangesAsync();
        await _audit.LogAsync(UserId, UserName, "Close", "Act", act.Id.ToString(), act.ActNumber);
        return Ok(act);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Deletion uses the close_acts permission.
        if (!await _permissionService.HasPermissionAsync(UserId, "close_acts"))
            return Forbid();

        var act = await _db.WorkCompletionActs.FindAsync(id);
        if (act == null) return NotFound();
        // Only the act entity is removed here. Generated files and Document rows are left as they
        // are.
        _db.WorkCompletionActs.Remove(act);
        await _db.SaveChangesAsync();
        // The audit entry reads the act's Id and number from the in-memory entity after removal.
        await _audit.LogAsync(UserId, UserName, "Delete", "Act", act.Id.ToString(), act.ActNumber);
        return NoContent();
    }

    [HttpPut("{id}/update-fact")]
    public async Task<IActionResult> UpdateFact(Guid id, [FromBody] UpdateActRequest req)
    {
        // Both create_acts and close_acts are required; if either is missing, the result is 403.
        if (!await _permissionService.HasPermissionAsync(UserId, "create_acts") || !await _permissionService.HasPermissionAsync(UserId, "close_acts"))
            return Forbid();

        // Items are loaded because the loop below edits them in place.
        var act = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .FirstOrDefaultAsync(a => a.Id == id);
            
        // After this check, an act linked to a contract needs at least one workflow row for that
        // contract with SignedAt set.
        if (act == null) return NotFound();

        // Require signed contract before closing act (as Close does)
        if (act.ContractId.HasValue && !await _db.ContractWorkflows.AnyAsync(w => w.ContractId == act.ContractId.Value && w.SignedAt != null))
            return BadRequest(new { error = "Договор должен быть подписан перед закрытием акта" });
        
        // Update ClosingDate if provided
        if (req.ClosingDate.HasValue)
        {
            // Only the date part is kept, and it is labelled UTC without any time shift.
            act.ClosingDate = DateTime.SpecifyKind(req.ClosingDate.Value.Date, DateTimeKind.Utc);
        }

        // When Items is null the lines stay unchanged, but the total is still recomputed and the
        // act is still closed.
        if (req.Items != null)
        {
            foreach (var reqItem in req.Items)
            {
                // Lines are matched by ServiceName, using the first match. Names with no match are
                // ignored, no lines are added, and lines absent from the request keep their
                // values.
                var item = act.Items.FirstOrDefault(i => i.ServiceName == reqItem.ServiceName);
                if (item != null)
                {
                    item.Quantity = reqItem.Quantity;
                    item.UnitPrice = reqItem.UnitPrice;
                    item.OriginalUnitPrice = reqItem.OriginalUnitPrice;
                    item.DiscountPercentage = reqItem.DiscountPercentage;
                }
            }
        }

        // The total uses the same Quantity × UnitPrice rule as Create.
        act.TotalAmount = act.Items.Sum(i => i.Quantity * i.UnitPrice);
        // The act is closed no matter what its previous status was.
        act.Status = ActStatus.Closed;

        // The saved act is what the regenerated document reflects.
        await _db.SaveChangesAsync();

        // Regenerate act document with updated data
        try
        {
            // The contract is read without tracking. When ContractId is null, the comparison
            // matches nothing, so regeneration is skipped.
            var contract = await _db.Contracts
                .Include(c => c.Client)
                .Include(c => c.ContractTypeNav)
                .Include(c => c.Signer)
                .Include(c => c.Department)
                .Include(c => c.Items)
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == act.ContractId);

            // Without a contract, no document is written and the act update still stands.
            if (contract != null)
            {
                var isSocial = contract.ContractTypeNav?.IsSocial ?? false;
                var docxBytes = await _docGen.GenerateAct(contract, act, contract.Client!, contract.Signer, contract.Department, act.Items.ToList(), isSocial);

                var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", act.ClientId.ToString());
                Directory.CreateDirectory(uploadsDir);

                // Find existing act document to replace
                var existingDoc = await _db.Documents
                    .FirstOrDefaultAsync(d => d.ContractId == contract.Id && d.Category == "act-generated");

                var safeNumber = string.Join("_", (contract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()));
                // The "_updated" suffix sets regenerated files apart from those named by
                // FromContract.
                var fileName = $"act_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}_updated.docx";
                var fullPath = Path.Combine(uploadsDir, fileName);

                await System.IO.File.WriteAllBytesAsync(fullPath, docxBytes);

                // The replacement works as in FromContract: the old file is removed unless it is
                // the new path, and the row is redirected.
                if (existingDoc != null)
                {
                    var oldPath = existingDoc.FilePath.Contains(":") || existingDoc.FilePath.StartsWith("/")
                        ? existingDoc.FilePath
                        : Path.Combine(uploadsDir, existingDoc.FilePath);
                    if (oldPath != fullPath && System.IO.File.Exists(oldPath)) System.IO.File.Delete(oldPath);

                    existingDoc.FileName = fileName;
                    existingDoc.OriginalFileName = fileName;
                    existingDoc.FilePath = fullPath;
                    existingDoc.FileSizeKB = new FileInfo(fullPath).Length / 1024m;
                    existingDoc.MimeType = DocxMime;
                    existingDoc.CreatedAt = DateTime.UtcNow;
                }
                else
                {
                    // If the contract has no "act-generated" row yet, one is created.
                    _db.Documents.Add(new Document
                    {
                        ClientId = act.ClientId,
                        ContractId = contract.Id,
                        Category = "act-generated",
                        FileName = fileName,
                        OriginalFileName = fileName,
                        FilePath = fullPath,
                        FileSizeKB = new FileInfo(fullPath).Length / 1024m,
                        MimeType = DocxMime,
                        CreatedByUserId = UserId,
                    });
                }

                // Commits only the document row. Any failure lands in the catch below.
                await _db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[UpdateFact] Document regeneration failed: {ex}");
        }

        // The audit entry records the recomputed total.
        await _audit.LogAsync(UserId, UserName, "UpdateFact", "Act", act.Id.ToString(), act.ActNumber, $"Новая сумма: {act.TotalAmount}");
        return Ok(act);
    }

    [HttpGet("{id}/corrections")]
    public async Task<IActionResult> GetCorrections(Guid id)
    {
        // Correction items are loaded so that each correction can list its lines.
        var act = await _db.WorkCompletionActs
            .Include(a => a.Corrections)
            .ThenInclude(c => c.Items)
            .FirstOrDefaultAsync(a => a.Id == id);

        // A missing act returns 404. An act without corrections returns an empty array.
        if (act == null)
            return NotFound();

        // Corrections are returned newest first, projected to flat objects that leave out
        // navigation back to the act.
        return Ok(act.Corrections
            .OrderByDescending(c => c.CorrectionDate)
            .Select(c => new
            {
                c.Id,
                c.CorrectionNumber,
                c.CorrectionDate,
                c.ClosingDate,
                c.Reason,
                c.Notes,
                c.OriginalTotalAmount,
                c.CorrectedTotalAmount,
                c.RefundAmount,
                Items = c.Items.Select(i => new
                {
                    i.Id,
                    i.ActItemId,
                    i.ServiceId,
                    i.ServiceName,
                    i.PaidQuantity,
                    i.ActualQuantity,
                    i.ReturnQuantity,
                    i.UnitPrice,
                    i.OriginalAmount,
                    i.CorrectedAmount,
                    i.RefundAmount
                })
            }));
    }

    [HttpPost("{id}/corrections")]
    public async Task<IActionResult> CreateCorrection(Guid id, [FromBody] CreateActCorrectionRequest req)
    {
        // Creating a correction requires close_acts.
        if (!await _permissionService.HasPermissionAsync(UserId, "close_acts"))
            return Forbid();

        // Corrections are loaded to enforce the one-correction rule and to derive the next number.
        var act = await _db.WorkCompletionActs
            .Include(a => a.Items)
            .Include(a => a.Corrections)
            .FirstOrDefaultAsync(a => a.Id == id);

        if (act == null)
            return NotFound(new { error = "Акт не найден" });

        // Only one correction per act is allowed, so the number built below always ends in K01.
        if (act.Corrections.Any())
            return BadRequest(new { error = "Для этого акта уже создана корректировка. Повторная корректировка пока не разрешена." });

        // A null or empty item list is rejected before any line is examined.
        if (req.Items == null || req.Items.Count == 0)
            return BadRequest(new { error = "Не переданы позиции корректировки" });

        var correctionItems = new List<ActCorrectionItem>();
        decimal correctedTotal = 0m;

        // КРМ/КРН: пересчитываем строки акта по тем позициям, которые реально передали в корректировке.
        // Теперь КРМ/КРН работают как фактические объемы выполнения по конкретному акту.
        foreach (var actItem in act.Items)
        {
            // Every act line must have a request entry with a matching ActItemId, and extra
            // entries are ignored. If a later line fails, earlier lines may already be changed in
            // memory, but returning before SaveChanges leaves the database untouched.
            var itemCorrection = req.Items.FirstOrDefault(x => x.ActItemId == actItem.Id);

            if (itemCorrection == null)
            {
                return BadRequest(new { error = $"Не найдена корректировка для услуги \"{actItem.ServiceName}\"" });
            }

            // The actual quantity must lie between 0 and the paid quantity, inclusive.
            if (itemCorrection.ActualQuantity < 0)
                return BadRequest(new { error = $"Количество не может быть отрицательным: {actItem.ServiceName}" });

            if (itemCorrection.ActualQuantity > actItem.Quantity)
                return BadRequest(new { error = $"Фактическое количество не может превышать оплаченного: {actItem.ServiceName}" });

            var unitPrice = actItem.UnitPrice;
            var paidQuantity = actItem.Quantity;
            var actualQuantity = itemCorrection.ActualQuantity;
            // Example: 10 paid and 7 actual give a return quantity of 3.
            var returnQuantity = paidQuantity - actualQuantity;

            // КРМ = сколько реально выполнена работа в этом акте
            // КРН = возврат разницы между оплаченным и фактически выполненным объемом в этом акте
            var originalAmount = paidQuantity * unitPrice;
            // Continuing the example at a price of 200: the original amount is 2000, the corrected
            // amount is 1400, and the refund is 600.
            var correctedAmount = actualQuantity * unitPrice;
            var refundAmount = originalAmount - correctedAmount;

            correctedTotal += correctedAmount;

            // Once the act line below is overwritten, this correction item holds the only copy of
            // the paid quantity.
            correctionItems.Add(new ActCorrectionItem
            {
                ActItemId = actItem.Id,
                ServiceId = actItem.ServiceId,
                ServiceName = actItem.ServiceName,
                PaidQuantity = paidQuantity,
                ActualQuantity = actualQuantity,
                ReturnQuantity = returnQuantity,
                UnitPrice = unitPrice,
                OriginalAmount = originalAmount,
                CorrectedAmount = correctedAmount,
                RefundAmount = refundAmount,
            });

            // Обновляем позицию основного акта по фактическому выполнению,
            // чтобы Word-акт после корректировки сразу стал КРМ.
            actItem.Quantity = actualQuantity;
        }

        // The refund total equals the sum of the original amounts minus the corrected total. It
        // matches the sum of the per-line refunds.
        var originalTotalAmount = correctionItems.Sum(i => i.OriginalAmount);
        var refundTotalAmount = originalTotalAmount - correctedTotal;

        // Given the check above, this is always 1, which gives numbers such as ACT-0008-K01.
        var nextCorrectionNumber = act.Corrections.Count + 1;

        var correction = new ActCorrection
        {
            ActId = act.Id,
            // ВАЖНО: номер корректировки должен ссылаться на номер акта,
            // чтобы в БД не требовались дополнительные поля вроде ParentActNumber.
            CorrectionNumber = $"{act.ActNumber}-K{nextCorrectionNumber:D2}",
            CorrectionDate = DateTime.UtcNow,
            ClosingDate = DateTime.SpecifyKind(req.ClosingDate.Date, DateTimeKind.Utc),
            Reason = "Возврат услуг",
            Notes = null,
            OriginalTotalAmount = originalTotalAmount,
            CorrectedTotalAmount = correctedTotal,
            RefundAmount = refundTotalAmount,
            CreatedByUserId = UserId,
            Items = correctionItems
        };
        
        // КРМ/КРН должен перезаписывать сам основной акт,
        // чтобы строки и итоговая сумма совпадали.
        act.ClosingDate = DateTime.SpecifyKind(req.ClosingDate.Date, DateTimeKind.Utc);
        // The act total is set to the corrected total so that it matches the overwritten lines.
        act.TotalAmount = correctedTotal;
        act.Status = ActStatus.Closed;

        // One SaveChanges call commits the new correction together with the changed act and its
        // lines.
        _db.ActCorrections.Add(correction);
        await _db.SaveChangesAsync();

        // Перегенерация Word-акта после того, как act.Items уже обновлены.
        // Иначе Word получается со старыми QTY, а в корректировке уже новые значения.
        try
        {
            // Items are not included because the document is built from act.Items, which now hold
            // the actual quantities.
            var contract = await _db.Contracts
                .Include(c => c.Client)
                .Include(c => c.ContractTypeNav)
                .Include(c => c.Signer)
                .Include(c => c.Department)
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == act.ContractId);

            // Regeneration runs only when the act has a contract and that contract has a client.
            if (contract?.Client != null)
            {
                var isSocial = contract.ContractTypeNav?.IsSocial ?? false;
                var docxBytes = await _docGen.GenerateAct(
                    contract,
                    act,
                    contract.Client,
                    contract.Signer,
                    contract.Department,
                    act.Items.ToList(),
                    isSocial);

                var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "uploads", act.ClientId.ToString());
                Directory.CreateDirectory(uploadsDir);

                var safeNumber = string.Join("_", (contract.ContractNumber ?? "").Split(Path.GetInvalidFileNameChars()));
                // Uses the same "_updated" naming as UpdateFact.
                var fileName = $"act_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}_updated.docx";
                var fullPath = Path.Combine(uploadsDir, fileName);

                await System.IO.File.WriteAllBytesAsync(fullPath, docxBytes);

                // Удаляем старые корректировочные файлы с диска и из БД
                var oldCorrDocs = await _db.Documents
                    .Where(d => d.ContractId == contract.Id && d.Category == "act-correction-generated")
                    .ToListAsync();
                foreach (var oldDoc in oldCorrDocs)
                {
                    var oldFullPath = oldDoc.FilePath.Contains(":") || oldDoc.FilePath.StartsWith("/")
                        ? oldDoc.FilePath
                        : Path.Combine(uploadsDir, oldDoc.FilePath);
                    if (System.IO.File.Exists(oldFullPath))
                        System.IO.File.Delete(oldFullPath);
                }
                // RemoveRange is skipped when there is nothing to remove. The removal is committed
                // by the save further down.
                if (oldCorrDocs.Count > 0)
                    _db.Documents.RemoveRange(oldCorrDocs);

                // Перезаписываем основной акт
                var existingDoc = await _db.Documents
                    .FirstOrDefaultAsync(d => d.ContractId == contract.Id && d.Category == "act-generated");

                // The main act row is redirected to the regenerated file, and the old file is
                // deleted unless the paths match.
                if (existingDoc != null)
                {
                    var oldPath = existingDoc.FilePath.Contains(":") || existingDoc.FilePath.StartsWith("/")
                        ? existingDoc.FilePath
                        : Path.Combine(uploadsDir, existingDoc.FilePath);
                    if (oldPath != fullPath && System.IO.File.Exists(oldPath)) System.IO.File.Delete(oldPath);

                    existingDoc.FileName = fileName;
                    existingDoc.OriginalFileName = fileName;
                    existingDoc.FilePath = fullPath;
                    existingDoc.FileSizeKB = new FileInfo(fullPath).Length / 1024m;
                    existingDoc.MimeType = DocxMime;
                    existingDoc.CreatedAt = DateTime.UtcNow;
                }
                else
                {
                    // If the contract has no "act-generated" row yet, one is created.
                    _db.Documents.Add(new Document
                    {
                        ClientId = act.ClientId,
                        ContractId = contract.Id,
                        Category = "act-generated",
                        FileName = fileName,
                        OriginalFileName = fileName,
                        FilePath = fullPath,
                        FileSizeKB = new FileInfo(fullPath).Length / 1024m,
                        MimeType = DocxMime,
                        CreatedByUserId = UserId,
                    });
                }

                // A single save commits both the removed correction documents and the main act
                // document change.
                await _db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            // A generation failure leaves the correction and the updated act in place.
            Console.WriteLine($"[CreateCorrection] Document generation failed: {ex}");
        }

        // The refund is formatted with two decimals. Example: 600 becomes "600.00", with a
        // culture-dependent decimal separator.
        await _audit.LogAsync(UserId, UserName, "CreateCorrection", "Act", act.Id.ToString(), act.ActNumber,
            $"Возврат: {refundTotalAmount:F2}; Акт обновлен");

        // Returns the same shape as GetCorrections uses, so clients can handle both responses the
        // same way.
        return Ok(new
        {
            correction.Id,
            correction.CorrectionNumber,
            correction.CorrectionDate,
            correction.ClosingDate,
            correction.Reason,
            correction.Notes,
            correction.OriginalTotalAmount,
            correction.CorrectedTotalAmount,
            correction.RefundAmount,
            Items = correction.Items.Select(i => new
            {
                i.Id,
                i.ActItemId,
                i.ServiceId,
                i.ServiceName,
                i.PaidQuantity,
                i.ActualQuantity,
                i.ReturnQuantity,
                i.UnitPrice,
                i.OriginalAmount,
                i.CorrectedAmount,
                i.RefundAmount
            })
        });
    }
}
