/*
 * Serves the client registry over HTTP: search, fetch, create, partial update and hard delete of
 * client records through EF Core. Every action needs an authenticated user. Create, Update and
 * Delete first check a named permission for the numeric user id taken from the NameIdentifier
 * claim, and they write an audit entry only after the database save succeeds. Search and Get skip
 * soft-deleted rows (IsDeleted) and eager-load each client's contracts with their workflow, items,
 * acts, act items and contract type. Delete does not soft-delete: it physically removes the client
 * and everything that points at it, inside one transaction.
 */
using System.Linq.Expressions;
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
[Route("api/selletor/clients")]
[Authorize]
public class ClientsController : ControllerBase
{
    private readonly SelletorDbContext _db;
    private readonly PermissionService _permissionService;
    private readonly AuditService _audit;

    public ClientsController(SelletorDbContext db, PermissionService permissionService, AuditService audit)
    {
        _db = db;
        _permissionService = permissionService;
        _audit = audit;
    }

    /// <summary>
    /// A missing or non-numeric NameIdentifier claim yields 0. That 0 then goes to the permission
    /// checks, into CreatedByUserId and into audit entries.
    /// </summary>
    private int UserId => int.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : 0;
    /// <summary>
    /// Used only as the display name in audit entries. It falls back to "Unknown" when the Name
    /// claim is absent.
    /// </summary>
    private string UserName => User.FindFirstValue(ClaimTypes.Name) ?? "Unknown";

    /// <summary>
    /// Returns every matching non-deleted client in one list, with no paging, together with its
    /// whole contract graph.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Search([FromQuery] string? search)
    {
        var query = _db.Clients
            .Include(cl => cl.Contracts).ThenInclude(co => co.Workflow)
            .Include(cl => cl.Contracts).ThenInclude(co => co.Items)
            .Include(cl => cl.Contracts).ThenInclude(co => co.Acts).ThenInclude(a => a.Items)
            .Include("Contracts.ContractTypeNav")
            .Where(cl => !cl.IsDeleted);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The query is lower-cased and split on spaces, and empty pieces are dropped, so "
            // Ivanov  79 " gives the terms "ivanov" and "79". Each term adds its own Where, so the
            // terms are ANDed. A client must match every term, but each term may match a different
            // field. For example, "ivanov" can match LastName while "79" matches Phone.
            var terms = search.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var term in terms)
            {
                // Name, address and guardian-name fields are lower-cased before comparison. Phone,
                // SNILS and document numbers are compared exactly as stored against the already
                // lower-cased term.
                var t = term;
                // Search by any of the distinctive parts of the full name (surname,
                // first name, patronymic) plus phone / SNILS / passport fields.
                query = query.Where(c =>
                    c.LastName.ToLower().Contains(t) ||
                    c.FirstName.ToLower().Contains(t) ||
                    (c.MiddleName != null && c.MiddleName.ToLower().Contains(t)) ||
                    (c.Phone != null && c.Phone.Contains(t)) ||
                    (c.Snils != null && c.Snils.Contains(t)) ||
                    (c.PassportNumber != null && c.PassportNumber.Contains(t)) ||
                    (c.BirthCertificateNumber != null && c.BirthCertificateNumber.Contains(t)) ||
                    (c.Address != null && c.Address.ToLower().Contains(t)) ||
                    (c.GuardianFullName != null && c.GuardianFullName.ToLower().Contains(t)) ||
                    (c.GuardianPhone != null && c.GuardianPhone.Contains(t)));
            }
        }

        // Only LastName is ordered, so clients sharing a surname come back in no defined order.
        var clients = await query.OrderBy(c => c.LastName).ToListAsync();
        return Ok(clients);
    }

    /// <summary>
    /// Responds 404 for an unknown id and for a soft-deleted client, so the two cases look the same
    /// to the caller.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var client = await _db.Clients
            .Include(cl => cl.Contracts).ThenInclude(co => co.Workflow)
            .Include(cl => cl.Contracts).ThenInclude(co => co.Items)
            .Include(cl => cl.Contracts).ThenInclude(co => co.Acts).ThenInclude(a => a.Items)
            .Include("Contracts.ContractTypeNav")
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        return client != null ? Ok(client) : NotFound();
    }

    /// <summary>Normalizes a nullable DateTime to UTC, matching PostgreSQL's `timestamp with
    /// time zone` column type. Returns null unchanged so optional fields stay optional.</summary>
    private static DateTime? ToUtc(DateTime? d) =>
        d.HasValue ? DateTime.SpecifyKind(d.Value, DateTimeKind.Utc) : null;

    /// <summary>
    /// Without the "create_clients" permission the request ends with Forbid (403) before anything
    /// is read or written.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateClientRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "create_clients"))
            return Forbid();

        // All dates go through ToUtc, which only relabels the Kind without shifting the clock
        // value. For example, 2000-05-01 00:00 sent as local time is stored as 2000-05-01 00:00
        // UTC. LegalCapacityStatus is a plain integer cast, so a number with no named enum member
        // is stored as-is.
        var client = new Client
        {
            LastName = req.LastName,
            FirstName = req.FirstName,
            MiddleName = req.MiddleName,
            DateOfBirth = ToUtc(req.DateOfBirth),
            Phone = req.Phone,
            Email = req.Email,
            PassportSeries = req.PassportSeries,
            PassportNumber = req.PassportNumber,
            PassportIssuedBy = req.PassportIssuedBy,
            PassportIssueDate = ToUtc(req.PassportIssueDate),
            PassportSubdivisionCode = req.PassportSubdivisionCode,
            BirthCertificateSeries = req.BirthCertificateSeries,
            BirthCertificateNumber = req.BirthCertificateNumber,
            BirthCertificateIssuedBy = req.BirthCertificateIssuedBy,
            BirthCertificateIssueDate = ToUtc(req.BirthCertificateIssueDate),
            Snils = req.Snils,
            Address = req.Address,
            ActualAddress = req.ActualAddress,
            OmsPolicy = req.OmsPolicy,
            LegalCapacityStatus = (LegalCapacityStatus)req.LegalCapacityStatus,
            GuardianFullName = req.GuardianFullName,
            GuardianRelation = req.GuardianRelation,
            GuardianDateOfBirth = ToUtc(req.GuardianDateOfBirth),
            GuardianPhone = req.GuardianPhone,
            GuardianPassportSeries = req.GuardianPassportSeries,
            GuardianPassportNumber = req.GuardianPassportNumber,
            GuardianPassportIssuedBy = req.GuardianPassportIssuedBy,
            GuardianPassportIssueDate = ToUtc(req.GuardianPassportIssueDate),
            GuardianPassportSubdivisionCode = req.GuardianPassportSubdivisionCode,
            GuardianAddress = req.GuardianAddress,
            GuardianDocumentNumber = req.GuardianDocumentNumber,
            GuardianDecisionBasis = req.GuardianDecisionBasis,
            CreatedByUserId = UserId,
        };

        // The audit entry is written only after the save. A failed save therefore logs nothing,
        // but a failed audit call leaves the client already persisted.
        _db.Clients.Add(client);
        await _db.SaveChangesAsync();
        // client.Id is read after SaveChangesAsync, so the audit entry gets the persisted key.
        await _audit.LogAsync(UserId, UserName, "Create", "Client", client.Id.ToString(), client.FullName);

        // The response body is the tracked entity itself, with its contracts not loaded.
        return Ok(client);
    }

    /// <summary>
    /// Requires "edit_clients". Soft-deleted clients answer 404 just like missing ones.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateClientRequest req)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "edit_clients"))
            return Forbid();

        var client = await _db.Clients.FindAsync(id);
        if (client == null || client.IsDeleted) return NotFound();

        // Only update fields that are present
        if (req.LastName != null) client.LastName = req.LastName;
        // A null means "leave unchanged", so these assignments can never clear a field. An empty
        // string is not null, though, so it does overwrite the stored value.
        if (req.FirstName != null) client.FirstName = req.FirstName;
        if (req.MiddleName != null) client.MiddleName = req.MiddleName;
        if (req.DateOfBirth.HasValue) client.DateOfBirth = ToUtc(req.DateOfBirth);
        if (req.Phone != null) client.Phone = req.Phone;
        if (req.Email != null) client.Email = req.Email;
        if (req.PassportSeries != null) client.PassportSeries = req.PassportSeries;
        if (req.PassportNumber != null) client.PassportNumber = req.PassportNumber;
        if (req.PassportIssuedBy != null) client.PassportIssuedBy = req.PassportIssuedBy;
        if (req.PassportIssueDate.HasValue) client.PassportIssueDate = ToUtc(req.PassportIssueDate);
        if (req.PassportSubdivisionCode != null) client.PassportSubdivisionCode = req.PassportSubdivisionCode;
        if (req.BirthCertificateSeries != null) client.BirthCertificateSeries = req.BirthCertificateSeries;
        if (req.BirthCertificateNumber != null) client.BirthCertificateNumber = req.BirthCertificateNumber;
        if (req.BirthCertificateIssuedBy != null) client.BirthCertificateIssuedBy = req.BirthCertificateIssuedBy;
        if (req.BirthCertificateIssueDate.HasValue) client.BirthCertificateIssueDate = ToUtc(req.BirthCertificateIssueDate);
        if (req.Snils != null) client.Snils = req.Snils;
        if (req.Address != null) client.Address = req.Address;
        if (req.ActualAddress != null) client.ActualAddress = req.ActualAddress;
        if (req.OmsPolicy != null) client.OmsPolicy = req.OmsPolicy;
        // Same unchecked integer-to-enum cast as in Create. The cast runs only when a value was
        // sent.
        if (req.LegalCapacityStatus.HasValue) client.LegalCapacityStatus = (LegalCapacityStatus)req.LegalCapacityStatus.Value;
        if (req.GuardianFullName != null) client.GuardianFullName = req.GuardianFullName;
        if (req.GuardianRelation != null) client.GuardianRelation = req.GuardianRelation;
        if (req.GuardianDateOfBirth.HasValue) client.GuardianDateOfBirth = ToUtc(req.GuardianDateOfBirth);
        if (req.GuardianPhone != null) client.GuardianPhone = req.GuardianPhone;
        if (req.GuardianPassportSeries != null) client.GuardianPassportSeries = req.GuardianPassportSeries;
        if (req.GuardianPassportNumber != null) client.GuardianPassportNumber = req.GuardianPassportNumber;
        if (req.GuardianPassportIssuedBy != null) client.GuardianPassportIssuedBy = req.GuardianPassportIssuedBy;
        if (req.GuardianPassportIssueDate.HasValue) client.GuardianPassportIssueDate = ToUtc(req.GuardianPassportIssueDate);
        if (req.GuardianPassportSubdivisionCode != null) client.GuardianPassportSubdivisionCode = req.GuardianPassportSubdivisionCode;
        if (req.GuardianAddress != null) client.GuardianAddress = req.GuardianAddress;
        if (req.GuardianDocumentNumber != null) client.GuardianDocumentNumber = req.GuardianDocumentNumber;
        if (req.GuardianDecisionBasis != null) client.GuardianDecisionBasis = req.GuardianDecisionBasis;

        // This runs after the per-field assignments, so it wins over them. For example, a request
        // with GuardianPhone "123" and ClearGuardian true ends with GuardianPhone null. It is the
        // only way this endpoint can null out guardian fields.
        if (req.ClearGuardian)
        {
            client.GuardianFullName = null;
            client.GuardianRelation = null;
            client.GuardianDateOfBirth = null;
            client.GuardianPhone = null;
            client.GuardianPassportSeries = null;
            client.GuardianPassportNumber = null;
            client.GuardianPassportIssuedBy = null;
            client.GuardianPassportIssueDate = null;
            client.GuardianPassportSubdivisionCode = null;
            client.GuardianAddress = null;
            client.GuardianDocumentNumber = null;
            client.GuardianDecisionBasis = null;
        }

        // Stamped on every successful update, even when the request changed no field.
        client.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        // Logged after the save, using the possibly renamed FullName.
        await _audit.LogAsync(UserId, UserName, "Update", "Client", client.Id.ToString(), client.FullName);

        return Ok(client);
    }

    /// <summary>
    /// Requires "delete_registry". IsDeleted is not checked here, so a soft-deleted client can
    /// still be purged.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        if (!await _permissionService.HasPermissionAsync(UserId, "delete_registry"))
            return Forbid();

        var client = await _db.Clients.FindAsync(id);
        if (client == null) return NotFound();
        // The name is captured now because the audit entry is written after the row is gone.
        var fullName = client.FullName;

        // Manual cascade: remove dependents that point at this client (directly or via
        // contract), then the contracts themselves, then the client — all in one
        // transaction so a mid-way failure doesn't leave orphaned rows behind.
        using var tx = await _db.Database.BeginTransactionAsync();
        // Tracked removals reach the database only at the single SaveChangesAsync, which runs
        // inside the explicit transaction. Commit happens only after that save succeeds.
        try
        {
            // Contract ids are loaded first because acts and documents can reference the client
            // directly or only through one of its contracts.
            var contractIds = await _db.Contracts.Where(x => x.ClientId == id).Select(x => x.Id).ToListAsync();
            // An act is collected if it names the client directly or belongs to any of the
            // client's contracts.
            var actIds = await _db.WorkCompletionActs
                .Where(a => a.ClientId == id || (a.ContractId != null && contractIds.Contains(a.ContractId.Value)))
                .Select(a => a.Id).ToListAsync();
            // RemoveRange over a query loads the matching rows in order to mark them deleted. The
            // count checks therefore skip queries that cannot match anything.
            if (actIds.Count > 0)
            {
                // Act items are removed together with their acts. Acts are only marked deleted
                // here and reach the database at the shared save.
                _db.ActItems.RemoveRange(_db.ActItems.Where(i => actIds.Contains(i.ActId)));
                _db.WorkCompletionActs.RemoveRange(_db.WorkCompletionActs.Where(a => actIds.Contains(a.Id)));
            }
            // Consents and documents are removed even when the client has no contracts, because
            // they can reference the client directly.
            _db.Consents.RemoveRange(_db.Consents.Where(cn => cn.ClientId == id));
            _db.Documents.RemoveRange(_db.Documents.Where(d => d.ClientId == id ||
                (d.ContractId != null && contractIds.Contains(d.ContractId.Value))));
            if (contractIds.Count > 0)
            {
                // Workflows and contract items reference contracts by ContractId, so they are
                // removed with the contracts in the same save.
                _db.ContractWorkflows.RemoveRange(_db.ContractWorkflows.Where(w => contractIds.Contains(w.ContractId)));
                _db.ContractItems.RemoveRange(_db.ContractItems.Where(i => contractIds.Contains(i.ContractId)));
                _db.Contracts.RemoveRange(_db.Contracts.Where(ct => contractIds.Contains(ct.Id)));
            }
            // The client itself is marked last. The whole set is then sent in one
            // SaveChangesAsync.
            _db.Clients.Remove(client);
            await _db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        catch
        {
            // Rollback discards any partial deletes, and the exception is rethrown to the caller.
            // The audit entry below is then never written.
            await tx.RollbackAsync();
            throw;
        }

        // The audit entry is written only after a successful commit, using the id and the name
        // captured before removal.
        await _audit.LogAsync(UserId, UserName, "Delete", "Client", id.ToString(), fullName);
        return NoContent();
    }
}
