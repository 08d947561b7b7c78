/*
 * Defines the permission keys and answers permission checks for a role or a user, using
 * role–permission rows. A user's role comes from the user table in AppDbContext, while the rows
 * live in SelletorDbContext, so a user check touches both contexts. SeedDefaultPermissionsAsync
 * writes the starting matrix into an empty table. On every run it then adds any missing pairs, so
 * keys added later reach existing databases without duplicate rows. A pair that already has a row
 * is left as it is, whether it is allowed or not.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Services;

public static class Permissions
{
    /// <summary>
    /// Each value is the exact text stored as PermissionKey and compared in queries, so changing a
    /// value stops it matching rows already saved.
    /// </summary>
    public const string ManagePermissions = "manage_permissions";
    public const string CreateClients = "create_clients";
    public const string EditClients = "edit_clients";
    public const string CreateContracts = "create_contracts";
    public const string EditContracts = "edit_contracts";
    public const string EditPrice = "edit_price";
    public const string CreateActs = "create_acts";
    public const string CloseActs = "close_acts";
    public const string GenerateDocuments = "generate_documents";
    public const string UploadScans = "upload_scans";
    public const string ViewReports = "view_reports";
    public const string ViewRegistry = "view_registry";
    public const string DeleteFromRegistry = "delete_registry";
    public const string ManageRefs = "manage_refs";
    public const string ManageDepartments = "manage_departments";
    public const string ManageBackup = "manage_backup";
    public const string ViewLicense = "view_license";
    public const string ViewAudit = "view_audit";
    public const string UploadAccountingReports = "upload_accounting_reports";
    public const string ViewAccountingReports = "view_accounting_reports";

    /// <summary>Все известные ключи — используются при сидинге и в UI.</summary>
    public static readonly string[] All =
    {
        ManagePermissions,
        CreateClients, EditClients,
        CreateContracts, EditContracts, EditPrice,
        CreateActs, CloseActs, GenerateDocuments, UploadScans,
        ViewReports, ViewRegistry, DeleteFromRegistry,
        ManageRefs, ManageDepartments, ManageBackup,
        ViewLicense, ViewAudit,
        UploadAccountingReports, ViewAccountingReports
    };
}

public class PermissionService
{
    private readonly SelletorDbContext _db;
    /// <summary>
    /// Used only to look up the user record, whose role selects the rows to check.
    /// </summary>
    private readonly Ixdezo.Api.Data.AppDbContext _gz;

    public PermissionService(SelletorDbContext db, Ixdezo.Api.Data.AppDbContext gz)
    {
        _db = db;
        _gz = gz;
    }

    /// <summary>Список разрешённых прав для роли.</summary>
    public async Task<List<string>> GetPermissionsAsync(UserRole role)
    {
        // Only rows marked allowed count. A role with no matching rows gives an empty list.
        return await _db.RolePermissions
            .Where(p => p.Role == role && p.IsAllowed)
            .Select(p => p.PermissionKey)
            .ToListAsync();
    }

    /// <summary>Имеет ли пользователь право.</summary>
    public async Task<bool> HasPermissionAsync(int userId, string permissionKey)
    {
        // A missing user, an inactive user or a user without a role returns false before any
        // permission query runs.
        var user = await _gz.Users.FindAsync(userId);
        if (user == null || !user.IsActive || user.SelletorRole == null) return false;

        // The stored number is cast straight to the enum, so it meets rows only if it equals a
        // UserRole value used in them.
        var role = (UserRole)user.SelletorRole.Value;
        // Returns true only for an allowed row with this role and exact key. Denied rows and
        // absent rows both give false.
        return await _db.RolePermissions
            .AnyAsync(p => p.Role == role && p.PermissionKey == permissionKey && p.IsAllowed);
    }

    /// <summary>Стартовая матрица прав (применяется при первом запуске) и добавление недостающих прав.</summary>
    public async Task SeedDefaultPermissionsAsync()
    {
        // The full matrix is written only when the table has no rows at all. Once any row exists,
        // these defaults are never reapplied, so later edits to the rows are kept.
        if (!await _db.RolePermissions.AnyAsync())
        {
            // SysAdmin gets every key through Permissions.All. Admin gets every key except
            // ManagePermissions and the two accounting keys, which are added further down in the
            // same run.
            var defaults = new Dictionary<UserRole, string[]>
            {
                [UserRole.SysAdmin] = Permissions.All,
                [UserRole.Admin] = new[]
                {
                    Permissions.CreateClients, Permissions.EditClients,
                    Permissions.CreateContracts, Permissions.EditContracts, Permissions.EditPrice,
                    Permissions.CreateActs, Permissions.CloseActs, Permissions.GenerateDocuments, Permissions.UploadScans,
                    Permissions.ViewReports, Permissions.ViewRegistry, Permissions.DeleteFromRegistry,
                    Permissions.ManageRefs, Permissions.ManageDepartments, Permissions.ManageBackup,
                    Permissions.ViewLicense, Permissions.ViewAudit
                },
                [UserRole.Accountant] = new[]
                {
                    Permissions.CreateActs, Permissions.CloseActs, Permissions.GenerateDocuments, Permissions.UploadScans,
                    Permissions.ViewReports, Permissions.ViewRegistry, Permissions.ViewAudit
                },
                [UserRole.MarketingHead] = new[]
                {
                    Permissions.CreateClients, Permissions.EditClients,
                    Permissions.CreateContracts, Permissions.EditContracts, Permissions.EditPrice,
                    Permissions.CreateActs, Permissions.CloseActs, Permissions.GenerateDocuments, Permissions.UploadScans,
                    Permissions.ViewReports, Permissions.ViewRegistry, Permissions.ViewAudit
                },
                [UserRole.DeputyDirector] = new[]
                {
                    Permissions.GenerateDocuments,
                    Permissions.ViewReports, Permissions.ViewRegistry, Permissions.ViewLicense, Permissions.ViewAudit
                },
                [UserRole.Director] = new[]
                {
                    Permissions.GenerateDocuments,
                    Permissions.ViewReports, Permissions.ViewRegistry, Permissions.ViewLicense, Permissions.ViewAudit
                }
            };

            foreach (var (role, perms) in defaults)
            {
                foreach (var p in perms)
                {
                    _db.RolePermissions.Add(new RolePermission { Role = role, PermissionKey = p });
                }
            }

            // Saving before the checks below matters because AnyAsync queries the database and
            // does not see pending additions. The checks must see the seeded rows so they do not
            // add them again.
            await _db.SaveChangesAsync();
        }

        // Миграция: добавляем ViewAudit ролям, у которых его ещё нет
        var auditDefaults = new[]
        {
            UserRole.SysAdmin, UserRole.Admin, UserRole.Accountant,
            UserRole.MarketingHead, UserRole.DeputyDirector, UserRole.Director
        };
        // On a freshly seeded table, all six roles already hold ViewAudit, so this loop adds rows
        // only to tables that lack them.
        foreach (var role in auditDefaults)
        {
            // The check ignores IsAllowed, so a ViewAudit row set to denied stays denied.
            if (!await _db.RolePermissions.AnyAsync(p => p.Role == role && p.PermissionKey == Permissions.ViewAudit))
            {
                _db.RolePermissions.Add(new RolePermission { Role = role, PermissionKey = Permissions.ViewAudit });
            }
        }
        // Persisting here makes these rows visible to any later database check.
        await _db.SaveChangesAsync();

        // ===== Дорасширение матрицы на отсутствующие пары =====
        // Добавляем недостающие права (в т.ч. upload_accounting_reports, view_accounting_reports),
        // если их ещё нет.
        var accountingRoleAdds = new Dictionary<UserRole, string[]>
        {
            [UserRole.SysAdmin] = new[]
            {
                Permissions.ManageDepartments, Permissions.ManageBackup, Permissions.ViewLicense,
                Permissions.UploadAccountingReports, Permissions.ViewAccountingReports
            },
            [UserRole.Admin] = new[]
            {
                Permissions.ManageDepartments, Permissions.ManageBackup, Permissions.ViewLicense,
                Permissions.UploadAccountingReports, Permissions.ViewAccountingReports
            },
            [UserRole.Accountant] = new[] { Permissions.UploadAccountingReports, Permissions.ViewAccountingReports },
            [UserRole.MarketingHead] = new[] { Permissions.UploadAccountingReports, Permissions.ViewAccountingReports },
            [UserRole.DeputyDirector] = new[] { Permissions.ViewLicense, Permissions.ViewAccountingReports },
            [UserRole.Director] = new[] { Permissions.ViewLicense, Permissions.ViewAccountingReports }
        };

        // Worked example on a freshly seeded table: SysAdmin already holds all five listed keys
        // through Permissions.All and gets nothing. Admin holds ManageDepartments, ManageBackup
        // and ViewLicense, so it gets only UploadAccountingReports and ViewAccountingReports.
        // DeputyDirector gets only ViewAccountingReports.
        foreach (var (role, perms) in accountingRoleAdds)
        {
            foreach (var p in perms)
            {
                // Each role appears once in the dictionary and each of its keys is distinct. So
                // checking only the database, and not pending additions, still cannot queue the
                // same pair twice in one run.
                if (!await _db.RolePermissions.AnyAsync(rp => rp.Role == role && rp.PermissionKey == p))
                {
                    _db.RolePermissions.Add(new RolePermission { Role = role, PermissionKey = p });
                }
            }
        }
        // A single save writes every pair queued by the loop above.
        await _db.SaveChangesAsync();
    }
}
