/*
 * Serves the HTTP API for route sheets, where a sheet holds one entry per department procedure per
 * calendar day over a 30-day span. Every action first checks a PermissionService flag and returns
 * Forbid when it is missing. Create seeds the entry grid, the read endpoints top it up through
 * EnsureEntriesForMissingProcedures, and ToggleEntry and BatchUpdate change entries only while the
 * sheet is not closed. Close needs a closed contract; it stores the count of distinct completed
 * dates on the sheet and on the contract registry extra and writes an audit record. Reopen undoes
 * the close, and DownloadPdf renders a DOCX and converts it to PDF.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class RouteSheetsController : ControllerBase
{
    /// <summary>
    /// Shared EF Core context; Close and Reopen call SaveChangesAsync several times through it, and
    /// each call commits only what changed since the previous one.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Each action passes a selector such as p =&gt; p.RouteSheetsView to Can and stops with Forbid
    /// when it returns false.
    /// </summary>
    private readonly Ixdezo.Api.Services.PermissionService _perm;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _config;

    public RouteSheetsController(AppDbContext context, Ixdezo.Api.Services.PermissionService perm, IHttpClientFactory httpClientFactory, IConfiguration config)
    {
        _context = context;
        _perm = perm;
        _httpClientFactory = httpClientFactory;
        _config = config;

        // RouteSheetsDir is a static path under the process's current directory; the folder is
        // created when a controller is constructed and it does not exist yet.
        if (!Directory.Exists(RouteSheetsDir))
        {
            Directory.CreateDirectory(RouteSheetsDir);
        }
    }

    /// <summary>Все маршрутные листы с фильтрами</summary>
    [HttpGet]
    public async Task<IActionResult> GetAll(
        [FromQuery] int? departmentId,
        [FromQuery] string? status,
        [FromQuery] DateTime? dateFrom,
        [FromQuery] DateTime? dateTo)
    {
        if (!await _perm.Can(p => p.RouteSheetsView)) return Forbid();
        var query = _context.RouteSheets
            .Include(r => r.Department)
            .Include(r => r.Contract)
            .ThenInclude(c => c.Client)
            .AsQueryable();

        // Each filter applies only when supplied, and status must match exactly, so an empty
        // status string means no status filter.
        if (departmentId.HasValue)
            query = query.Where(r => r.DepartmentId == departmentId.Value);
        if (!string.IsNullOrEmpty(status))
            query = query.Where(r => r.Status == status);
        // dateFrom is cut to the start of its day, and dateTo is widened to the last tick of its
        // day, so a sheet starting at any time on the dateTo day still matches; both bounds test
        // StartDate, while ordering uses CreatedAt.
        if (dateFrom.HasValue)
            query = query.Where(r => r.StartDate >= dateFrom.Value.Date);
        if (dateTo.HasValue)
            query = query.Where(r => r.StartDate <= dateTo.Value.Date.AddDays(1).AddTicks(-1));

        var sheets = await query.OrderByDescending(r => r.CreatedAt).ToListAsync();

        // Рабочие дни по маршрутному листу = уникальные даты, отмеченные "Выполнено"
        var sheetIds = sheets.Select(r => r.Id).ToList();
        // One grouped query covers all listed sheets: three procedures done on day D and one on
        // day D+1 count as 2. Sheets with no entries are absent from the map and fall back to 0
        // below.
        var pdMap = (await _context.RouteSheetEntries
            .Where(e => sheetIds.Contains(e.RouteSheetId))
            .GroupBy(e => e.RouteSheetId)
            .Select(g => new
            {
                SheetId = g.Key,
                PersonDays = g.Where(e => e.Completed).Select(e => e.Date.Date).Distinct().Count()
            })
            .ToListAsync()).ToDictionary(x => x.SheetId, x => x.PersonDays);

        // Маршрутные листы, по которым есть подписи
        var signedSet = (await _context.DocumentSignatures
            .Where(s => s.EntityType == "routesheet" && sheetIds.Contains(s.EntityId))
            .Select(s => s.EntityId)
            .Distinct()
            .ToListAsync()).ToHashSet();

        // Names are joined with spaces and trimmed, so a missing middle name leaves no trailing
        // space; a missing contract, client or department gives empty strings.
        var result = sheets.Select(r => new
        {
            r.Id,
            r.ContractId,
            ContractNumber = r.Contract?.ContractNumber ?? "",
            ClientName = r.Contract?.Client != null ? (r.Contract.Client.LastName + " " + r.Contract.Client.FirstName + " " + r.Contract.Client.MiddleName).Trim() : "",
            r.DepartmentId,
            DepartmentName = r.Department?.Name ?? "",
            r.StartDate,
            r.Status,
            // По закрытым листам — сохранённое значение; по открытым — текущий подсчёт
            PersonDays = r.Status == "closed" ? r.PersonDays : (pdMap.TryGetValue(r.Id, out var pd) ? pd : 0),
            r.ClosedAt,
            r.CreatedAt,
            HasSignature = signedSet.Contains(r.Id)
        }).ToList();
        return Ok(result);
    }

    [HttpGet("{id}/detail")]
    public async Task<IActionResult> GetDetail(int id)
    {
        if (!await _perm.Can(p => p.RouteSheetsView)) return Forbid();

        var sheet = await _context.RouteSheets
            .Include(r => r.Department)
            .Include(r => r.Contract)
            .ThenInclude(c => c.Client)
            .FirstOrDefaultAsync(r => r.Id == id);

        if (sheet == null) return NotFound();

        // Ordering by procedure SortOrder, then date, keeps each procedure's entries together in
        // date order.
        var entries = await _context.RouteSheetEntries
            .Include(e => e.Procedure)
            .Where(e => e.RouteSheetId == sheet.Id)
            .OrderBy(e => e.Procedure.SortOrder)
            .ThenBy(e => e.Date)
            .ToListAsync();

        // Adds rows for department procedures that have no entries on this sheet, so this GET can
        // write to the database. The query above ran first, so the list is reloaded whenever rows
        // were added.
        var addedEntries = await EnsureEntriesForMissingProcedures(sheet);
        if (addedEntries > 0)
        {
            entries = await _context.RouteSheetEntries
                .Include(e => e.Procedure)
                .Where(e => e.RouteSheetId == sheet.Id)
                .OrderBy(e => e.Procedure.SortOrder)
                .ThenBy(e => e.Date)
                .ToListAsync();
        }

        // Найти подписанта для факсимиле: подписант, назначенный к подразделению
        var signer = await _context.Signers
            .FirstOrDefaultAsync(s => s.DepartmentId == sheet.DepartmentId);

        // Read without tracking; when set, the registry CloseDate ends the printed date range.
        var contractExtra = await _context.ContractRegistryExtras
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.ContractId == sheet.ContractId);

        // Unlike GetAll, PersonDays here is the stored value: Close sets it and Reopen resets it
        // to 0, with no live count.
        return Ok(new
        {
            sheet.Id,
            sheet.ContractId,
            ContractNumber = sheet.Contract?.ContractNumber,
            ClientName = sheet.Contract?.Client != null ? sheet.Contract.Client.LastName + " " + sheet.Contract.Client.FirstName + " " + sheet.Contract.Client.MiddleName : "",
            sheet.DepartmentId,
            DepartmentName = sheet.Department?.Name,
            sheet.StartDate,
            sheet.Status,
            sheet.PersonDays,
            sheet.ClosedAt,
            sheet.CreatedAt,
            ContractStatus = sheet.Contract?.Status,
            ContractCloseDate = contractExtra?.CloseDate,
            PrintDates = GetPrintDates(sheet.StartDate, contractExtra?.CloseDate),
            PrintSignerName = signer?.FullName,
            PrintSignerPosition = signer?.Position,
            sheet.DayComments,
            Entries = entries.Select(e => new
            {
                e.Id,
                e.ProcedureId,
                ProcedureName = e.Procedure?.Name,
                e.Date,
                e.Completed,
                e.Comment
            })
        });
    }

    [HttpGet("contract/{contractId}")]
    public async Task<IActionResult> GetByContract(int contractId)
    {
        if (!await _perm.Can(p => p.RouteSheetsView)) return Forbid();

        // Looks up by contract, not sheet id, and loads the contract's own Signer for the print
        // fields, whereas GetDetail uses the signer assigned to the department.
        var sheet = await _context.RouteSheets
            .Include(r => r.Department)
            .Include(r => r.Contract)
            .ThenInclude(c => c.Signer)
            .FirstOrDefaultAsync(r => r.ContractId == contractId);

        // A missing sheet is not an error here: the action answers OK with no value instead of
        // NotFound.
        if (sheet == null) return Ok(null);

        // Entries are left unordered here, unlike GetDetail.
        var entries = await _context.RouteSheetEntries
            .Include(e => e.Procedure)
            .Where(e => e.RouteSheetId == sheet.Id)
            .ToListAsync();

        // Same top-up and reload as GetDetail.
        var addedEntries = await EnsureEntriesForMissingProcedures(sheet);
        if (addedEntries > 0)
        {
            entries = await _context.RouteSheetEntries
                .Include(e => e.Procedure)
                .Where(e => e.RouteSheetId == sheet.Id)
                .ToListAsync();
        }

        var contractExtra = await _context.ContractRegistryExtras
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.ContractId == sheet.ContractId);

        return Ok(new
        {
            sheet.Id,
            sheet.ContractId,
            sheet.DepartmentId,
            DepartmentName = sheet.Department?.Name,
            sheet.StartDate,
            sheet.Status,
            sheet.PersonDays,
            sheet.ClosedAt,
            sheet.CreatedAt,
            sheet.SpecialistNames,
            sheet.DayComments,
            ContractStatus = sheet.Contract?.Status,
            ContractCloseDate = contractExtra?.CloseDate,
            PrintDates = GetPrintDates(sheet.StartDate, contractExtra?.CloseDate),
            PrintSignerName = sheet.Contract?.Signer?.FullName,
            PrintSignerPosition = sheet.Contract?.Signer?.Position,
            Entries = entries.Select(e => new
            {
                e.Id,
                e.ProcedureId,
                ProcedureName = e.Procedure?.Name,
                e.Date,
                e.Completed,
                e.Comment
            })
        });
    }

    /// <summary>Создать маршрутный лист для договора</summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateRouteSheetDto dto)
    {
        if (!await _perm.Can(p => p.RouteSheetsCreate)) return Forbid();

        var contract = await _context.Contracts.FindAsync(dto.ContractId);
        if (contract == null) return BadRequest("Договор не найден");

        // Only one sheet per contract: a second Create for the same contract is refused.
        var existing = await _context.RouteSheets.FirstOrDefaultAsync(r => r.ContractId == dto.ContractId);
        if (existing != null) return BadRequest("Маршрутный лист уже существует для этого договора");

        // A missing StartDate falls back to the contract's creation time, and DepartmentId 0 means
        // the contract's department; that department also selects the procedures below.
        var startDate = dto.StartDate ?? contract.CreatedAt;
        var departmentId = dto.DepartmentId != 0 ? dto.DepartmentId : contract.DepartmentId;

        // The status values this controller uses are draft and closed; new sheets start as draft.
        var sheet = new RouteSheet
        {
            ContractId = dto.ContractId,
            DepartmentId = departmentId,
            StartDate = startDate,
            Status = "draft",
            CreatedAt = DateTime.UtcNow
        };

        _context.RouteSheets.Add(sheet);
        // Saved first so the database assigns sheet.Id, which every entry below needs as
        // RouteSheetId.
        await _context.SaveChangesAsync();

        // Создаём записи для каждой процедуры × каждого дня в периоде
        var procedures = await _context.Procedures
            .Where(p => p.DepartmentId == departmentId)
            .OrderBy(p => p.SortOrder)
            .ToListAsync();

        // The span runs from StartDate to StartDate plus 29 days inclusive, so GetWorkingDays
        // returns 30 dates; 4 procedures seed 120 entries, none completed.
        var endDate = startDate.AddDays(29);
        var allDays = GetWorkingDays(startDate, endDate);

        foreach (var proc in procedures)
        {
            foreach (var day in allDays)
            {
                _context.RouteSheetEntries.Add(new RouteSheetEntry
                {
                    RouteSheetId = sheet.Id,
                    ProcedureId = proc.Id,
                    Date = day,
                    Completed = false,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        await _context.SaveChangesAsync();

        // The Location header points at GetByContract for this contract, and the body carries only
        // the new sheet id.
        return CreatedAtAction(nameof(GetByContract), new { contractId = dto.ContractId }, new { sheet.Id });
    }

    [HttpPut("entries/{entryId}/toggle")]
    public async Task<IActionResult> ToggleEntry(int entryId)
    {
        if (!await _perm.Can(p => p.RouteSheetsEdit)) return Forbid();

        var entry = await _context.RouteSheetEntries.FindAsync(entryId);
        if (entry == null) return NotFound();

        // An entry whose sheet is missing is refused with the same message as one on a closed
        // sheet.
        var sheet = await _context.RouteSheets.FindAsync(entry.RouteSheetId);
        if (sheet == null || sheet.Status == "closed")
            return BadRequest("Маршрутный лист закрыт");

        // The flag is flipped rather than set, so two identical requests cancel each other out.
        entry.Completed = !entry.Completed;
        await _context.SaveChangesAsync();

        return Ok(new { entry.Id, entry.Completed });
    }

    /// <summary>Пакетное обновление записей МЛ</summary>
    [HttpPost("entries/batch")]
    public async Task<IActionResult> BatchUpdate([FromBody] BatchUpdateEntriesDto dto)
    {
        if (!await _perm.Can(p => p.RouteSheetsEdit)) return Forbid();

        var sheet = await _context.RouteSheets.FindAsync(dto.RouteSheetId);
        if (sheet == null) return NotFound();
        if (sheet.Status == "closed")
            return BadRequest("Маршрутный лист закрыт");

        // Only entries belonging to this sheet are loaded, so unknown ids and ids from other
        // sheets are skipped silently; Updated counts matched entries, not submitted ones.
        var entryIds = dto.Entries.Select(e => e.EntryId).ToList();
        var entries = await _context.RouteSheetEntries
            .Where(e => entryIds.Contains(e.Id) && e.RouteSheetId == sheet.Id)
            .ToListAsync();

        foreach (var entry in entries)
        {
            // When the request repeats an EntryId, the first matching update wins.
            var update = dto.Entries.FirstOrDefault(e => e.EntryId == entry.Id);
            if (update != null)
            {
                entry.Completed = update.Completed;
                // Комментарий только меняется, если ключ прислан в JSON; пустая строка — удалить
                if (update.Comment != null)
                    entry.Comment = string.IsNullOrWhiteSpace(update.Comment) ? null : update.Comment.Trim();
            }
        }

        // Null leaves these sheet-level fields as they are; any other value, an empty string
        // included, replaces them as sent, without trimming.
        if (dto.SpecialistNames != null)
            sheet.SpecialistNames = dto.SpecialistNames;

        if (dto.DayComments != null)
            sheet.DayComments = dto.DayComments;

        // One save commits all entry and sheet changes together.
        await _context.SaveChangesAsync();
        return Ok(new { Message = "Обновлено", Updated = entries.Count });
    }

    /// <summary>Закрыть маршрутный лист → рассчитать person-days.
    /// Требует закрытого договора (дата закрытия в учёте договоров или статус terminated).</summary>
    [HttpPost("{id}/close")]
    public async Task<IActionResult> Close(int id)
    {
        if (!await _perm.Can(p => p.RouteSheetsEdit)) return Forbid();

        var sheet = await _context.RouteSheets.FindAsync(id);
        if (sheet == null) return NotFound();
        if (sheet.Status == "closed")
            return BadRequest("Уже закрыт");

        // The contract may be null, and then only a registry extra with a CloseDate lets the close
        // go ahead.
        var contract = await _context.Contracts.FindAsync(sheet.ContractId);
        // Лист закрывается только после закрытия договора
        var extra = await _context.ContractRegistryExtras
            .FirstOrDefaultAsync(e => e.ContractId == sheet.ContractId);
        // Either a registry CloseDate or contract status terminated meets the rule; with neither,
        // the sheet stays open.
        if (extra == null || extra.CloseDate == null)
        {
            if (contract?.Status != "terminated")
                return BadRequest("Сначала закройте договор в учёте договоров (укажите дату закрытия)");
        }

        // Подсчёт person-days: уникальные дни где completed=true
        var entries = await _context.RouteSheetEntries
            .Where(e => e.RouteSheetId == id)
            .ToListAsync();

        // Same rule as the live count in GetAll, here worked out in memory, so the stored value
        // never exceeds the number of distinct entry dates.
        var personDays = entries.Where(e => e.Completed).Select(e => e.Date.Date).Distinct().Count();

        // The sheet is saved before the registry extra is touched, so if the second save fails the
        // sheet stays closed with its count.
        sheet.Status = "closed";
        sheet.PersonDays = personDays;
        sheet.ClosedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        // Отразить фактический объём на связанном контракте
        if (extra == null)
        {
            // Reachable only when the contract was terminated without a registry extra; a new
            // extra is created to carry the count.
            extra = new ContractRegistryExtra { ContractId = sheet.ContractId };
            _context.ContractRegistryExtras.Add(extra);
        }
        // extra was loaded with tracking, so these assignments are written by the next
        // SaveChangesAsync; ServiceActDate takes the current UTC time.
        extra.PersonDays = personDays;
        extra.ServiceActDate = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        // Авторизующий пользователь берётся только из JWT-токена (ClaimTypes.NameIdentifier)
        var nameId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // The actor id must parse as an integer and match an existing user; otherwise the audit
        // record is written with no actor.
        int? userId = int.TryParse(nameId, out int uid) ? uid : null;
        if (userId.HasValue && !await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value))
            userId = null;

        // The diff records the contract and the computed person-days; the audit row goes out in a
        // third save of its own.
        _context.AuditLogs.Add(new AuditLog
        {
            Action = "close_routesheet",
            Entity = "routesheet",
            EntityId = id,
            DiffJson = System.Text.Json.JsonSerializer.Serialize(new { contractId = sheet.ContractId, personDays }),
            ActorUserId = userId,
            CreatedAt = DateTime.UtcNow
        });
        await _context.SaveChangesAsync();

        return Ok(new { Message = "Маршрутный лист закрыт", PersonDays = personDays });
    }

    [HttpPost("{id}/reopen")]
    public async Task<IActionResult> Reopen(int id)
    {
        // Reopening needs the DataCorrection permission, not RouteSheetsEdit.
        if (!await _perm.Can(p => p.DataCorrection))
            return Forbid();

        var sheet = await _context.RouteSheets.FindAsync(id);
        if (sheet == null) return NotFound();
        if (sheet.Status != "closed")
            return BadRequest("Лист не закрыт");

        // Only the sheet is reset: entry completion marks stay for the next Close to recount, and
        // the registry extra keeps its PersonDays and ServiceActDate until that Close overwrites
        // them.
        sheet.Status = "draft";
        sheet.ClosedAt = null;
        sheet.PersonDays = 0;
        await _context.SaveChangesAsync();

        // Автор переоткрытия — из JWT
        var nameId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // Same actor resolution as Close.
        int? userId = int.TryParse(nameId, out int uid) ? uid : null;
        if (userId.HasValue && !await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value))
            userId = null;

        _context.AuditLogs.Add(new AuditLog
        {
            Action = "reopen",
            Entity = "routesheet",
            EntityId = id,
            DiffJson = System.Text.Json.JsonSerializer.Serialize(new { contractId = sheet.ContractId }),
            ActorUserId = userId,
            CreatedAt = DateTime.UtcNow
        });
        await _context.SaveChangesAsync();

        return Ok(new { Message = "Маршрутный лист открыт для корректировки" });
    }

    /// <summary>
    /// Adds entries for each department procedure with none on this sheet, over the same 30-day
    /// span as Create, and returns how many rows it added so callers know to reload. A procedure
    /// with even one entry counts as present and is not topped up. Closed sheets, departments
    /// without procedures and sheets with no missing procedure return 0 without writing.
    /// </summary>
    private async Task<int> EnsureEntriesForMissingProcedures(RouteSheet sheet)
    {
        if (sheet.Status == "closed") return 0;

        var procedures = await _context.Procedures
            .Where(p => p.DepartmentId == sheet.DepartmentId)
            .ToListAsync();

        if (procedures.Count == 0) return 0;

        var existingProcIds = await _context.RouteSheetEntries
            .Where(e => e.RouteSheetId == sheet.Id)
            .Select(e => e.ProcedureId)
            .Distinct()
            .ToListAsync();

        // Membership is checked in memory against the distinct procedure ids already on the sheet.
        var missing = procedures.Where(p => !existingProcIds.Contains(p.Id)).ToList();
        if (missing.Count == 0) return 0;

        // Dates come from the sheet's current StartDate, so they match Create's seed only while
        // StartDate is unchanged.
        var days = GetWorkingDays(sheet.StartDate, sheet.StartDate.AddDays(29));
        var now = DateTime.UtcNow;

        foreach (var proc in missing)
        {
            foreach (var day in days)
            {
                _context.RouteSheetEntries.Add(new RouteSheetEntry
                {
                    RouteSheetId = sheet.Id,
                    ProcedureId = proc.Id,
                    Date = day,
                    Completed = false,
                    CreatedAt = now
                });
            }
        }

        await _context.SaveChangesAsync();
        // Rows added, for example 2 missing procedures × 30 dates = 60; callers only test it
        // against zero.
        return missing.Count * days.Count;
    }

    [HttpGet("{id}/pdf")]
    public async Task<IActionResult> DownloadPdf(int id)
    {
        if (!await _perm.Can(p => p.RouteSheetsView)) return Forbid();
        var sheet = await _context.RouteSheets
            .Include(r => r.Contract)
            .ThenInclude(c => c.Client)
            .Include(r => r.Department)
            .FirstOrDefaultAsync(r => r.Id == id);

        if (sheet == null) return NotFound();

        var entries = await _context.RouteSheetEntries
            .Include(e => e.Procedure)
            .Where(e => e.RouteSheetId == sheet.Id)
            .ToListAsync();

        // Подписи по этому маршрутному листу
        var signatures = await _context.DocumentSignatures
            .Where(s => s.EntityType == "routesheet" && s.EntityId == id)
            .OrderBy(s => s.CreatedAt)
            .ToListAsync();

        // Подписант, назначенный к подразделению применения РЛ
        var signer = await _context.Signers
            .FirstOrDefaultAsync(s => s.DepartmentId == sheet.DepartmentId);

        // Сборка документа DOCX
        var contractNumber = sheet.Contract?.ContractNumber ?? "";
        var client = sheet.Contract?.Client;
        var clientFullName = client != null
            ? $"{client.LastName} {client.FirstName} {client.MiddleName}".Trim()
            : "";
        var departmentName = sheet.Department?.Name ?? "";

        var contractExtra = await _context.ContractRegistryExtras
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.ContractId == sheet.ContractId);

        var printDates = GetPrintDates(sheet.StartDate, contractExtra?.CloseDate);

        // The DOCX is built in memory from all entries, the signatures in creation order, the
        // department signer and the print dates. This call is outside the try, so an exception
        // from it does not become the 500 below.
        var docxBytes = Ixdezo.Api.Services.RouteSheetDocxBuilder.Build(
            sheet, entries, signatures, signer,
            contractNumber, clientFullName, departmentName, printDates);

        // При сбое конвертации — 500
        try
        {
            // The DOCX bytes are wrapped in a stream for the converter and disposed when the try
            // block ends.
            using var docxStream = new MemoryStream(docxBytes);
            var pdfBytes = Ixdezo.Api.Services.DocxPdfConverter.Convert(docxStream);

            // The download name joins the contract number and the client's last and first names
            // with underscores; with no client it ends in an underscore before .pdf.
            var filenameClient = client != null ? client.LastName + "_" + client.FirstName : "";
            var pdfFilename = $"Маршрутный_лист_{contractNumber}_{filenameClient}.pdf";

            return File(pdfBytes, "application/pdf", pdfFilename);
        }
        catch (Exception ex)
        {
            // Only the exception message goes to the console; the caller gets a fixed 500 text.
            Console.WriteLine($"RouteSheet PDF conversion failed: {ex.Message}");
            return StatusCode(500, "Ошибка конвертации маршрутного листа в PDF");
        }
    }


    /// <summary>
    /// Static and readonly, so the path is fixed from the current directory once for the type; the
    /// constructor only makes sure the folder exists.
    /// </summary>
    private static readonly string RouteSheetsDir = Path.Combine(Directory.GetCurrentDirectory(), "routesheets");

    /// <summary>
    /// Returns every calendar date from from to to inclusive, weekends included and times dropped,
    /// or an empty list when to falls on an earlier day; StartDate to StartDate+29 gives 30 dates.
    /// </summary>
    private static List<DateTime> GetWorkingDays(DateTime from, DateTime to)
    {
        var days = new List<DateTime>();
        var current = from.Date;
        while (current <= to.Date)
        {
            days.Add(current);
            current = current.AddDays(1);
        }
        return days;
    }

    /// <summary>
    /// Dates for the printed form end at the contract close date when it is set and not before the
    /// start, otherwise at StartDate+29. The list comes from RuProductionCalendar, not from the
    /// local GetWorkingDays that seeds entries.
    /// </summary>
    private static List<DateTime> GetPrintDates(DateTime startDate, DateTime? contractCloseDate)
    {
        var endDate = contractCloseDate ?? startDate.AddDays(29);
        if (endDate < startDate) endDate = startDate.AddDays(29);
        return Ixdezo.Api.Services.RuProductionCalendar.GetWorkingDays(startDate, endDate);
    }
}
