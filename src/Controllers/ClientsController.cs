/*
 * Serves the authenticated REST endpoints for client records: filtered and paged listing, reading
 * by id, creation, full update, deletion and bulk import from the first sheet of an uploaded .xlsx
 * workbook. Each handler shares the injected AppDbContext and permission service, and flat Client
 * rows are turned into nested DTOs through MapToDto, which builds optional legal representative
 * and rehabilitation card objects. Create and update first decide from birth date and incapacity
 * whether a legal representative is required, reject the request if its names are missing, then
 * copy fields and write an audit row. Each audit row is saved in its own SaveChangesAsync call
 * after the main change has been saved.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.DTOs;
using Ixdezo.Api.Models;
using Ixdezo.Api.Services;

namespace Ixdezo.Api.Controllers;

/// <summary>
/// Every action needs an authenticated user because of the class-level Authorize; most actions also
/// check a specific permission through the permission service, while delete and import rely on role
/// attributes instead.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ClientsController : ControllerBase
{
    /// <summary>
    /// Database context shared by all actions; the audit helper also saves through it, so pending
    /// changes are flushed by whichever SaveChangesAsync runs next.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Permission checker; each Can call gets a selector that picks one permission flag and answers
    /// whether the current request may proceed.
    /// </summary>
    private readonly PermissionService _perm;

    public ClientsController(AppDbContext context, PermissionService perm)
    {
        _context = context;
        _perm = perm;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<ClientDto>>> GetClients(
        string? q, string? gender, string? mobility, string? letter, string? disability, bool? noSnils,
        string? sortBy, string? sortDir, int page = 1, int limit = 25)
    {
        // The list is refused with 403 unless the selected view permission is granted.
        if (!await _perm.Can(p => p.ClientsView)) return Forbid();
        var query = _context.Clients.AsQueryable();

        // Поиск по ФИО/телефону/СНИЛС
        if (!string.IsNullOrEmpty(q))
        {
            // The query is split on spaces into lower-cased words, and each word adds its own
            // Where, so all words must match while each word may match any field; "ab 12" needs a
            // field containing "ab" and a field containing "12".
            var parts = q.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // Phone and SNILS are compared without lower-casing, which makes no difference
                // when they hold only digits and separators.
                query = query.Where(c =>
                    c.LastName.ToLower().Contains(part) ||
                    c.FirstName.ToLower().Contains(part) ||
                    (c.MiddleName != null && c.MiddleName.ToLower().Contains(part)) ||
                    (c.Phone != null && c.Phone.Contains(part)) ||
                    (c.Snils != null && c.Snils.Contains(part)));
            }
        }

        // Gender and mobility filters are exact equality against the stored codes.
        if (!string.IsNullOrEmpty(gender)) query = query.Where(c => c.Gender == gender);
        if (!string.IsNullOrEmpty(mobility)) query = query.Where(c => c.Mobility == mobility);
        if (!string.IsNullOrEmpty(letter))
        {
            // Only the first character of the letter parameter is used, upper-cased, so "ab"
            // filters on surnames that start with "A".
            var firstLetter = letter.Substring(0, 1).ToUpper();
            query = query.Where(c => c.LastName.StartsWith(firstLetter));
        }
        if (!string.IsNullOrEmpty(disability))
        {
            // The value "any" selects clients with any disability group set, treating null, empty
            // and "none" as no group; any other value must match the stored group exactly.
            if (disability == "any")
                query = query.Where(c => c.RehabDisabilityGroup != null && c.RehabDisabilityGroup != "" && c.RehabDisabilityGroup != "none");
            else
                query = query.Where(c => c.RehabDisabilityGroup == disability);
        }
        // The filter applies only when noSnils is explicitly true; false or absent leaves clients
        // with and without SNILS.
        if (noSnils == true)
            query = query.Where(c => c.Snils == null || c.Snils == "");

        // The count is taken after filtering but before paging, so the header reports the full
        // number of matches rather than the page size.
        var total = await query.CountAsync();

        var desc = sortDir == "desc";
        // An unknown or missing sortBy falls back to surname then first name; sortDir counts as
        // descending only when it is exactly "desc".
        query = sortBy switch
        {
            "birthDate" => desc ? query.OrderByDescending(c => c.BirthDate) : query.OrderBy(c => c.BirthDate),
            "createdAt" => desc ? query.OrderByDescending(c => c.CreatedAt) : query.OrderBy(c => c.CreatedAt),
            "snils" => desc ? query.OrderByDescending(c => c.Snils) : query.OrderBy(c => c.Snils),
            "phone" => desc ? query.OrderByDescending(c => c.Phone) : query.OrderBy(c => c.Phone),
            _ => desc ? query.OrderByDescending(c => c.LastName).ThenByDescending(c => c.FirstName) : query.OrderBy(c => c.LastName).ThenBy(c => c.FirstName)
        };

        // Page numbers are 1-based: page 3 with limit 25 skips 50 rows and takes the next 25.
        var clients = await query.Skip((page - 1) * limit).Take(limit).ToListAsync();

        // Batch-load contracts for clients on this page
        var clientIds = clients.Select(c => c.Id).ToList();
        var contractsByClient = new Dictionary<int, List<string>>();
        // Contracts are loaded in one query for all clients on the page rather than once per
        // client; an empty page skips the query and leaves the dictionary empty.
        if (clientIds.Count > 0)
        {
            var contracts = await _context.Contracts
                .Where(ct => clientIds.Contains(ct.ClientId))
                .Select(ct => new { ct.ClientId, ct.Status })
                .ToListAsync();
            // A contract with a null status is counted as "draft" when statuses are grouped per
            // client.
            contractsByClient = contracts
                .GroupBy(x => x.ClientId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Status ?? "draft").ToList());
        }

        var dtos = clients.Select(c =>
        {
            var dto = MapToDto(c);
            // Clients without contracts keep the DTO defaults for contract count and status; the
            // others get a copy made with the with-expression.
            if (contractsByClient.TryGetValue(c.Id, out var statuses))
            {
                return dto with
                {
                    ContractsCount = statuses.Count,
                    ContractStatus = ComputeContractStatus(statuses),
                };
            }
            return dto;
        }).ToList();

        // Clients read the total number of matches from the X-Total-Count header, since the body
        // holds only the current page.
        Response.Headers.Append("X-Total-Count", total.ToString());
        return dtos;
    }

    /// <summary>
    /// Status priority is signed, then draft, then terminated: statuses ["terminated", "draft"]
    /// give "draft". A list holding only other values gives null, although the count still shows
    /// how many contracts exist.
    /// </summary>
    private static string? ComputeContractStatus(List<string> statuses)
    {
        if (statuses.Contains("signed")) return "signed";
        if (statuses.Contains("draft")) return "draft";
        if (statuses.Contains("terminated")) return "terminated";
        return null;
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<ClientDto>> GetClient(int id)
    {
        // A missing client gives 404 only after the permission check has passed.
        if (!await _perm.Can(p => p.ClientsView)) return Forbid();
        var client = await _context.Clients.FindAsync(id);
        if (client == null) return NotFound();
        return MapToDto(client);
    }

    [HttpPost]
    public async Task<ActionResult<ClientDto>> CreateClient(CreateClientDto dto)
    {
        if (!await _perm.Can(p => p.ClientsCreate)) return Forbid();
        // The representative requirement is decided from the incoming birth date and incapacity
        // flag, and only first and last names are checked before the record is built.
        var required = RequiresLegalRepresentative(dto.BirthDate, dto.IsIncapacitated);
        if (required && (dto.LegalRepresentative == null || string.IsNullOrWhiteSpace(dto.LegalRepresentative.LastName) || string.IsNullOrWhiteSpace(dto.LegalRepresentative.FirstName)))
            return BadRequest("Для несовершеннолетних или недееспособных требуется законный представитель");

        // Rehabilitation fields come from an optional nested card; a null card leaves all of them
        // null.
        var client = new Client
        {
            LastName = dto.LastName,
            FirstName = dto.FirstName,
            MiddleName = dto.MiddleName,
            BirthDate = dto.BirthDate,
            IsIncapacitated = dto.IsIncapacitated,
            CompanionFullName = NormalizeCompanion(dto.CompanionFullName, dto.LegalRepresentative),
            Phone = dto.Phone,
            Gender = dto.Gender,
            Mobility = dto.Mobility,
            IdentityDocType = dto.IdentityDocType,
            IdentitySeries = dto.IdentitySeries,
            IdentityNumber = dto.IdentityNumber,
            IdentityIssuedBy = dto.IdentityIssuedBy,
            IdentityIssueDate = dto.IdentityIssueDate,
            IdentityDeptCode = dto.IdentityDeptCode,
            RegistrationAddress = dto.RegistrationAddress,
            ActualAddress = dto.ActualAddress,
            ActualAddressSameAsRegistration = dto.ActualAddressSameAsRegistration,
            Snils = dto.Snils,
            OmsPolicy = dto.OmsPolicy,
            ClientSignature = dto.ClientSignature,
            RelativeSignature = dto.RelativeSignature,
            CarMake = dto.CarMake,
            CarPlate = dto.CarPlate,
            RehabDiagnosisCode = dto.RehabilitationCard?.DiagnosisCode,
            RehabMainDiagnosis = dto.RehabilitationCard?.MainDiagnosis,
            RehabComorbidDiagnosis = dto.RehabilitationCard?.ComorbidDiagnosis,
            RehabIcfDiagnosis = dto.RehabilitationCard?.IcfDiagnosis,
            RehabDisabilityGroup = dto.RehabilitationCard?.DisabilityGroup,
            RehabRelativeFullName = dto.RehabilitationCard?.RelativeFullName,
            RehabRelativeRelationship = dto.RehabilitationCard?.RelativeRelationship,
            RehabRelativePhone = dto.RehabilitationCard?.RelativePhone,
        };

        // Representative fields are written afterwards, and when no representative is required
        // they are set to null even if the request supplied one.
        ApplyLegalRepresentative(client, dto.LegalRepresentative, required);

        _context.Clients.Add(client);
        // Saving before the audit call is what fills client.Id with the generated key that the
        // audit row and the Location header both use.
        await _context.SaveChangesAsync();

        // The audit entry for creation stores the whole request DTO serialized as JSON.
        await Audit(client.Id, "create", JsonSerializer.Serialize(dto));
        return CreatedAtAction(nameof(GetClient), new { id = client.Id }, MapToDto(client));
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<ClientDto>> UpdateClient(int id, CreateClientDto dto)
    {
        if (!await _perm.Can(p => p.ClientsEdit)) return Forbid();
        var client = await _context.Clients.FindAsync(id);
        if (client == null) return NotFound();

        // The snapshot is taken before any field is changed, so the audit diff records the stored
        // state next to the incoming request.
        var before = MapToDto(client);
        var required = RequiresLegalRepresentative(dto.BirthDate, dto.IsIncapacitated);
        // Validation mirrors creation: the new birth date and incapacity flag decide whether a
        // representative with non-blank names is required.
        if (required && (dto.LegalRepresentative == null || string.IsNullOrWhiteSpace(dto.LegalRepresentative.LastName) || string.IsNullOrWhiteSpace(dto.LegalRepresentative.FirstName)))
            return BadRequest("Для несовершеннолетних или недееспособных требуется законный представитель");

        client.LastName = dto.LastName;
        client.FirstName = dto.FirstName;
        client.MiddleName = dto.MiddleName;
        client.BirthDate = dto.BirthDate;
        client.IsIncapacitated = dto.IsIncapacitated;
        // The companion name is recomputed from the request on every update, falling back to the
        // representative's name when no companion is given.
        client.CompanionFullName = NormalizeCompanion(dto.CompanionFullName, dto.LegalRepresentative);
        client.Gender = dto.Gender;
        client.Mobility = dto.Mobility;
        client.Phone = dto.Phone;
        client.IdentityDocType = dto.IdentityDocType;
        client.IdentitySeries = dto.IdentitySeries;
        client.IdentityNumber = dto.IdentityNumber;
        client.IdentityIssuedBy = dto.IdentityIssuedBy;
        client.IdentityIssueDate = dto.IdentityIssueDate;
        client.IdentityDeptCode = dto.IdentityDeptCode;
        client.RegistrationAddress = dto.RegistrationAddress;
        client.ActualAddress = dto.ActualAddress;
        client.ActualAddressSameAsRegistration = dto.ActualAddressSameAsRegistration;
        client.Snils = dto.Snils;
        client.OmsPolicy = dto.OmsPolicy;
        client.ClientSignature = dto.ClientSignature;
        client.RelativeSignature = dto.RelativeSignature;
        client.CarMake = dto.CarMake;
        client.CarPlate = dto.CarPlate;
        // Update stamps UpdatedAt itself; CreatedAt is left untouched.
        client.UpdatedAt = DateTime.UtcNow;
        client.RehabDiagnosisCode = dto.RehabilitationCard?.DiagnosisCode;
        client.RehabMainDiagnosis = dto.RehabilitationCard?.MainDiagnosis;
        client.RehabComorbidDiagnosis = dto.RehabilitationCard?.ComorbidDiagnosis;
        client.RehabIcfDiagnosis = dto.RehabilitationCard?.IcfDiagnosis;
        client.RehabDisabilityGroup = dto.RehabilitationCard?.DisabilityGroup;
        client.RehabRelativeFullName = dto.RehabilitationCard?.RelativeFullName;
        client.RehabRelativeRelationship = dto.RehabilitationCard?.RelativeRelationship;
        client.RehabRelativePhone = dto.RehabilitationCard?.RelativePhone;

        // Representative data is replaced as a whole, so a client who is no longer a minor or
        // incapacitated loses all stored representative fields on this save.
        ApplyLegalRepresentative(client, dto.LegalRepresentative, required);

        await _context.SaveChangesAsync();

        // The update audit stores an object with "before" as the stored DTO and "after" as the raw
        // request DTO.
        await Audit(client.Id, "update", JsonSerializer.Serialize(new { before, after = dto }));
        return MapToDto(client);
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "superadmin")]
    public async Task<ActionResult> DeleteClient(int id)
    {
        // Deletion has no permission-service check; it depends only on the superadmin role
        // attribute.
        var client = await _context.Clients.FindAsync(id);
        if (client == null) return NotFound();

        // Existing audit rows for this client are loaded so they can be removed together with the
        // client in the same save.
        var auditLogs = await _context.AuditLogs
            .Where(a => a.Entity == "client" && a.EntityId == id)
            .ToListAsync();

        _context.AuditLogs.RemoveRange(auditLogs);
        _context.Clients.Remove(client);
        await _context.SaveChangesAsync();

        // A fresh "delete" audit row with no diff is written after the removal, so it is the only
        // audit entry left for this id.
        await Audit(id, "delete");
        return NoContent();
    }

    private async Task Audit(int entityId, string action, string? diff = null)
    {
        // The actor is taken from the NameIdentifier claim; a missing or non-numeric value gives a
        // null actor.
        var sub = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        int? userId = int.TryParse(sub, out var uid) ? uid : null;
        if (userId.HasValue)
        {
            // A numeric claim is kept only if a matching user row exists; otherwise the audit row
            // is written with a null actor instead of an unknown id.
            var exists = await _context.Users.AsNoTracking().AnyAsync(u => u.Id == userId.Value);
            if (!exists) userId = null;
        }
        // Every row written here is tagged with the entity "client", which is what the delete
        // action uses to find a client's audit history.
        var log = new AuditLog { ActorUserId = userId, Action = action, Entity = "client", EntityId = entityId, DiffJson = diff };
        _context.AuditLogs.Add(log);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Flat representative and rehabilitation columns are folded into nested DTOs, each of which
    /// may be null when its fields are empty.
    /// </summary>
    private static ClientDto MapToDto(Client c) =>
        new(c.Id, c.LastName, c.FirstName, c.MiddleName, c.BirthDate, c.IsIncapacitated,
            c.CompanionFullName, c.Gender,
            c.Mobility, MapLegalRepresentative(c), c.Phone, c.IdentityDocType, c.IdentitySeries,
            c.IdentityNumber, c.IdentityIssuedBy, c.IdentityIssueDate, c.IdentityDeptCode,
            c.RegistrationAddress, c.ActualAddress, c.ActualAddressSameAsRegistration,
            c.Snils, c.OmsPolicy, MapRehabilitationCard(c),
            c.ClientSignature, c.RelativeSignature,
            c.CarMake, c.CarPlate, c.CreatedAt, c.UpdatedAt);

    /// <summary>
    /// Incapacity alone requires a representative; with no birth date and no incapacity, none is
    /// required.
    /// </summary>
    private static bool RequiresLegalRepresentative(DateTime? birthDate, bool isIncapacitated)
    {
        if (isIncapacitated) return true;
        if (birthDate == null) return false;
        var today = DateTime.UtcNow.Date;
        // Age is the year difference minus one if this year's birthday has not yet come: born
        // 2010-06-15 and checked on 2028-06-14 gives 18 - 1 = 17, so a representative is required
        // until the day of the 18th birthday.
        var age = today.Year - birthDate.Value.Date.Year - (birthDate.Value.Date > today.AddYears(-(today.Year - birthDate.Value.Date.Year)) ? 1 : 0);
        return age < 18;
    }

    private static void ApplyLegalRepresentative(Client client, LegalRepresentativeDto? dto, bool required)
    {
        // When no representative is required, or none was sent, every representative column is
        // cleared so no stale data survives an update.
        if (!required || dto == null)
        {
            client.LegalRepLastName = null;
            client.LegalRepFirstName = null;
            client.LegalRepMiddleName = null;
            client.LegalRepBirthDate = null;
            client.LegalRepPhone = null;
            client.LegalRepIdentityDocType = null;
            client.LegalRepIdentitySeries = null;
            client.LegalRepIdentityNumber = null;
            client.LegalRepIdentityIssuedBy = null;
            client.LegalRepIdentityIssueDate = null;
            client.LegalRepIdentityDeptCode = null;
            client.LegalRepRegistrationAddress = null;
            client.LegalRepSnils = null;
            client.LegalRepOmsPolicy = null;
            return;
        }

        // Last and first name are trimmed without a blank check because the callers have already
        // rejected blank names whenever required is true.
        client.LegalRepLastName = dto.LastName.Trim();
        client.LegalRepFirstName = dto.FirstName.Trim();
        // Optional text fields are trimmed, and a blank value is stored as null rather than as
        // empty or whitespace.
        client.LegalRepMiddleName = string.IsNullOrWhiteSpace(dto.MiddleName) ? null : dto.MiddleName.Trim();
        client.LegalRepBirthDate = dto.BirthDate;
        client.LegalRepPhone = string.IsNullOrWhiteSpace(dto.Phone) ? null : dto.Phone.Trim();
        client.LegalRepIdentityDocType = dto.IdentityDocType;
        client.LegalRepIdentitySeries = string.IsNullOrWhiteSpace(dto.IdentitySeries) ? null : dto.IdentitySeries.Trim();
        client.LegalRepIdentityNumber = string.IsNullOrWhiteSpace(dto.IdentityNumber) ? null : dto.IdentityNumber.Trim();
        client.LegalRepIdentityIssuedBy = string.IsNullOrWhiteSpace(dto.IdentityIssuedBy) ? null : dto.IdentityIssuedBy.Trim();
        client.LegalRepIdentityIssueDate = dto.IdentityIssueDate;
        client.LegalRepIdentityDeptCode = string.IsNullOrWhiteSpace(dto.IdentityDeptCode) ? null : dto.IdentityDeptCode.Trim();
        client.LegalRepRegistrationAddress = string.IsNullOrWhiteSpace(dto.RegistrationAddress) ? null : dto.RegistrationAddress.Trim();
        client.LegalRepSnils = string.IsNullOrWhiteSpace(dto.Snils) ? null : dto.Snils.Trim();
        client.LegalRepOmsPolicy = string.IsNullOrWhiteSpace(dto.OmsPolicy) ? null : dto.OmsPolicy.Trim();
    }

    private static LegalRepresentativeDto? MapLegalRepresentative(Client c)
    {
        // A representative exists for output only when both stored names are non-blank; otherwise
        // the DTO gets null.
        if (string.IsNullOrWhiteSpace(c.LegalRepLastName) || string.IsNullOrWhiteSpace(c.LegalRepFirstName))
            return null;

        // A stored document type of null is returned as "passport".
        return new LegalRepresentativeDto(
            c.LegalRepLastName,
            c.LegalRepFirstName,
            c.LegalRepMiddleName,
            c.LegalRepBirthDate,
            c.LegalRepPhone,
            c.LegalRepIdentityDocType ?? "passport",
            c.LegalRepIdentitySeries,
            c.LegalRepIdentityNumber,
            c.LegalRepIdentityIssuedBy,
            c.LegalRepIdentityIssueDate,
            c.LegalRepIdentityDeptCode,
            c.LegalRepRegistrationAddress,
            c.LegalRepSnils,
            c.LegalRepOmsPolicy);
    }

    private static RehabilitationCardDto? MapRehabilitationCard(Client c)
    {
        // Only six fields decide whether a card exists; a client with just the relative's
        // relationship or phone filled in gets a null card.
        var hasAny = !string.IsNullOrWhiteSpace(c.RehabDiagnosisCode)
            || !string.IsNullOrWhiteSpace(c.RehabMainDiagnosis)
            || !string.IsNullOrWhiteSpace(c.RehabComorbidDiagnosis)
            || !string.IsNullOrWhiteSpace(c.RehabIcfDiagnosis)
            || !string.IsNullOrWhiteSpace(c.RehabDisabilityGroup)
            || !string.IsNullOrWhiteSpace(c.RehabRelativeFullName);

        if (!hasAny) return null;

        return new RehabilitationCardDto(
            c.RehabDiagnosisCode,
            c.RehabMainDiagnosis,
            c.RehabComorbidDiagnosis,
            c.RehabIcfDiagnosis,
            c.RehabDisabilityGroup,
            c.RehabRelativeFullName,
            c.RehabRelativeRelationship,
            c.RehabRelativePhone);
    }

    private static string? NormalizeCompanion(string? companionFullName, LegalRepresentativeDto? rep)
    {
        // An explicit companion name wins and is trimmed.
        if (!string.IsNullOrWhiteSpace(companionFullName)) return companionFullName.Trim();
        if (rep == null) return null;
        // Without one, the representative's names are joined with spaces and trimmed: last "A",
        // first "B", middle null gives "A B". This runs even when the representative is later
        // discarded because none is required.
        var full = $"{rep.LastName} {rep.FirstName} {rep.MiddleName}".Trim();
        return string.IsNullOrWhiteSpace(full) ? null : full;
    }

    [HttpPost("import-excel")]
    [Authorize(Roles = "superadmin,admin")]
    public async Task<IActionResult> ImportExcel(IFormFile file)
    {
        // An empty or missing upload is rejected before anything is parsed.
        if (file == null || file.Length == 0)
            return BadRequest("Файл не загружен");

        try
        {
            // The whole upload is copied into memory and rewound so the spreadsheet reader can
            // open it from the start.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;

            // The workbook is opened read-only.
            using var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(ms, false);
            var workbookPart = doc.WorkbookPart;
            if (workbookPart == null) return BadRequest("Невозможно прочитать файл");

            // Shared strings are read into a list by index; rich-text items without a plain text
            // node are rebuilt by concatenating their runs.
            var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable?
                .Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>()
                .Select(s => s.Text?.Text ?? string.Concat(s.Elements<DocumentFormat.OpenXml.Spreadsheet.Run>().Select(r => r.Text?.Text))).ToList();

            // A workbook without a shared-string part gets an empty list, so shared-string lookups
            // later return null instead of failing.
            sharedStrings ??= new List<string>();

            // Only the first sheet in workbook order is imported.
            var sheet = workbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().FirstOrDefault();
            if (sheet == null || sheet.Id?.Value == null) return BadRequest("Лист не найден");

            var worksheetPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)workbookPart.GetPartById(sheet.Id.Value);

            // Rows are read in document order, and row 0 is treated as the header row.
            var rows = worksheetPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().ToList();

            // At least one data row below the header is required.
            if (rows.Count < 2)
                return BadRequest("Файл пустой или содержит только заголовки");

            // Разбираем заголовки из первой строки
            var headerRow = rows[0];
            // Headers map lower-cased, trimmed text to a 1-based column number; a duplicated
            // header text keeps the last column that carries it.
            var headers = new Dictionary<string, int>();
            foreach (var cell in headerRow.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
            {
                var colIndex = GetColumnIndex(cell);
                var headerText = GetCellValue(cell, sharedStrings)?.Trim().ToLower() ?? "";
                if (!string.IsNullOrEmpty(headerText))
                    headers[headerText] = colIndex;
            }

            // The reported total counts every row after the header, including rows that are later
            // skipped or fail.
            var totalRows = rows.Count - 1;
            var imported = 0;
            var skipped = 0;
            var errors = new List<string>();

            // Проверяем существующих клиентов для дедупликации
            var existingClients = await _context.Clients
                .Select(c => new { c.LastName, c.FirstName, c.MiddleName, c.BirthDate })
                .ToListAsync();

            // Existing clients are keyed as lower-cased last name, first name and birth date
            // formatted as yyyy-MM-dd; a missing date leaves the last segment empty.
            var existingKeys = new HashSet<string>(existingClients.Select(c =>
                $"{c.LastName?.ToLower()}|{c.FirstName?.ToLower()}|{c.BirthDate:yyyy-MM-dd}"));

            // Each row is processed on its own so one bad row does not stop the others.
            for (int i = 1; i < rows.Count; i++)
            {
                try
                {
                    var row = rows[i];
                    var cells = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToList();

                    // Ищем колонки по заголовкам
                    var lastName   = FindCellText(cells, sharedStrings, headers, "фамилия", "last name");
                    var firstName  = FindCellText(cells, sharedStrings, headers, "имя", "first name");
                    var middleName = FindCellText(cells, sharedStrings, headers, "отчество", "middle name");
                    // Birth date is taken from the first matching column that has a value among
                    // "дата рождения", "дата" and "birthdate", in that order.
                    var dobRaw     = FindCellText(cells, sharedStrings, headers, "дата рождения", "дата", "birthdate");
                    var phone      = FindCellText(cells, sharedStrings, headers, "телефон", "phone");
                    var address    = FindCellText(cells, sharedStrings, headers, "адрес", "адрес регистрации", "address");
                    var genderRaw  = FindCellText(cells, sharedStrings, headers, "пол", "gender");

                    // Rows without both last and first name are counted as skipped rather than as
                    // errors.
                    if (string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(firstName))
                    {
                        skipped++;
                        continue;
                    }

                    DateTime? birthDate = null;
                    // Text is parsed as a date first with the current culture; if that fails, the
                    // value is read as an invariant-culture number and treated as an OLE
                    // Automation date serial. Empty text gives a null birth date.
                    if (!string.IsNullOrWhiteSpace(dobRaw) && DateTime.TryParse(dobRaw, out var dt))
                        birthDate = dt;
                    else if (double.TryParse(dobRaw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var serial))
                        birthDate = DateTime.FromOADate(serial); // ячейка-дата хранит порядковый номер дня

                    // The key is built the same way as for existing clients, so a row matching a
                    // stored client, or one already accepted earlier in this file, is skipped.
                    var key = $"{lastName.ToLower()}|{firstName.ToLower()}|{birthDate:yyyy-MM-dd}";
                    if (existingKeys.Contains(key))
                    {
                        skipped++;
                        continue;
                    }

                    // Определяем пол
                    string? gender = genderRaw?.ToLower() switch
                    {
                        "м" or "мужской" or "male" => "male",
                        "ж" or "женский" or "female" => "female",
                        _ => null,
                    };

                    // Imported clients default to passport as the document type and to an actual
                    // address equal to the registration address.
                    var client = new Client
                    {
                        LastName = lastName.Trim(),
                        FirstName = firstName.Trim(),
                        MiddleName = string.IsNullOrWhiteSpace(middleName) ? null : middleName.Trim(),
                        BirthDate = birthDate,
                        Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
                        RegistrationAddress = string.IsNullOrWhiteSpace(address) ? null : address.Trim(),
                        Gender = gender,
                        IdentityDocType = "passport",
                        ActualAddressSameAsRegistration = true,
                    };

                    _context.Clients.Add(client);
                    // The key is added as soon as a row is accepted so later duplicates within the
                    // same file are caught.
                    existingKeys.Add(key);
                    imported++;
                }
                catch (Exception ex)
                {
                    // The reported row number is the zero-based index plus one, which equals the
                    // spreadsheet row when no rows are missing between the header and this row.
                    errors.Add($"Строка {i + 1}: {ex.Message}");
                }
            }

            // All accepted rows are saved in one call after the loop; a failure here falls into
            // the outer catch and becomes a 400 response.
            await _context.SaveChangesAsync();

            // The response reports counts and per-row error messages rather than the created
            // records.
            return Ok(new
            {
                total = totalRows,
                imported,
                skipped,
                errors
            });
        }
        catch (Exception ex)
        {
            // Any failure while opening or reading the workbook, or during the final save, is
            // returned as 400 with the exception message.
            return BadRequest($"Ошибка чтения файла: {ex.Message}");
        }
    }

    // Вспомогательные методы для Excel
    private static int GetColumnIndex(DocumentFormat.OpenXml.Spreadsheet.Cell cell)
    {
        // The column number comes from the letters of the cell reference, read as base 26 with A =
        // 1: "AB12" keeps "AB" and gives 1 * 26 + 2 = 28. A cell without a reference is treated as
        // column A.
        var colRef = cell.CellReference?.Value ?? "A";
        var colStr = new string(colRef.Where(char.IsLetter).ToArray());
        int col = 0;
        foreach (char c in colStr)
            col = col * 26 + (c - 'A' + 1);
        return col;
    }

    private static string? GetCellValue(DocumentFormat.OpenXml.Spreadsheet.Cell cell, List<string> sharedStrings)
    {
        if (cell.CellValue == null) return null;

        // Shared-string cells store an index into the shared-string list; a non-numeric or
        // out-of-range index yields null.
        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
        {
            int idx = int.TryParse(cell.CellValue.Text, out var n) ? n : -1;
            return idx >= 0 && idx < sharedStrings.Count ? sharedStrings[idx] : null;
        }

        // Any other cell returns its raw stored text, so numbers and date cells come back as their
        // numeric form, such as a day serial.
        return cell.CellValue.Text;
    }

    /// <summary>Ищет ячейку по заголовку из таблицы колонок (регистронезависимый поиск по ключевым словам в первой строке)</summary>
    private static string? FindCellText(
        List<DocumentFormat.OpenXml.Spreadsheet.Cell> cells,
        List<string> sharedStrings,
        Dictionary<string, int> headers,
        params string[] keys)
    {
        // Keys are tried in the given order, and the first header whose cell in this row has a
        // usable value wins.
        foreach (var key in keys)
        {
            if (headers.TryGetValue(key, out var targetCol))
            {
                // Cells are matched by column number because rows may omit empty cells, so list
                // position does not equal column position.
                var cell = cells.FirstOrDefault(c => GetColumnIndex(c) == targetCol);
                if (cell != null)
                {
                    var val = GetCellValue(cell, sharedStrings)?.Trim();
                    // Blank values and the literal "nan" in any letter case are treated as
                    // missing, and the next key is tried.
                    if (!string.IsNullOrWhiteSpace(val) && val.ToLower() != "nan") return val;
                }
            }
        }
        return null;
    }
}
