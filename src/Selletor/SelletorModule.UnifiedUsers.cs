/*
 * Moves accounts from the Selletor database's old public Users table into the AppDbContext user
 * table. It then rewrites each listed user-reference column from the old Guid key to the new
 * integer Id and drops the old table. Accounts are matched by login. The Guid-to-int map built in
 * that first pass drives the column rewrite, so the pass must finish before any column is touched.
 */
using Ixdezo.Api.Data;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;
using Ixdezo.Api.Selletor.Services;
using Microsoft.EntityFrameworkCore;

namespace Ixdezo.Api.Selletor;

public static partial class SelletorModule
{
    private static async Task MigrateToUnifiedUsersAsync(IServiceProvider sp, SelletorDbContext db)
    {
        var hasOldUsers = await db.Database
            .SqlQueryRaw<int>("SELECT COUNT(*)::int AS \"Value\" FROM information_schema.tables WHERE table_schema='public' AND table_name='Users'")
            .FirstAsync();
        // The old table is dropped at the end, so its absence means there is nothing left to move
        // and a second call returns here.
        if (hasOldUsers == 0) return;

        var gz = sp.GetRequiredService<AppDbContext>();
        Console.WriteLine("[UnifiedUsers] Слияние учётных записей: перенос пользователей ПУ в единую таблицу ГЗ...");

        var oldUsers = await db.Database
            .SqlQueryRaw<OldSelletorUser>("SELECT \"Id\", \"Login\", \"PasswordHash\", \"FullName\", \"Role\", \"IsActive\", \"CreatedAt\" FROM \"Users\"")
            .ToListAsync();

        // Keyed by Username, so two accounts with the same username would make ToDictionaryAsync
        // throw.
        var gzByLogin = await gz.Users.ToDictionaryAsync(u => u.Username, u => u);
        var map = new Dictionary<Guid, int>();

        foreach (var old in oldUsers)
        {
            if (!gzByLogin.TryGetValue(old.Login, out var gzUser))
            {
                // A new account is saved at once so its Id can be read into the map below.
                gzUser = new Ixdezo.Api.Models.User
                {
                    Username = old.Login,
                    PasswordHash = old.PasswordHash,
                    FullName = old.FullName,
                    Position = "Сотрудник",
                    Role = old.Role == (int)UserRole.SysAdmin ? "superadmin" : "employee",
                    SelletorRole = old.Role,
                    IsActive = old.IsActive,
                    CreatedAt = old.CreatedAt
                };
                gz.Users.Add(gzUser);
                await gz.SaveChangesAsync();
                gzByLogin[old.Login] = gzUser;
            }
            else
            {
                // An existing account keeps any SelletorRole it already has, and deactivation only
                // goes one way: an active old account never reactivates it.
                gzUser.SelletorRole ??= old.Role;
                if (!old.IsActive) gzUser.IsActive = false;
                await gz.SaveChangesAsync();
            }
            map[old.Id] = gzUser.Id;
        }

        // Fills SelletorRole for accounts that came only from this table, by their text Role:
        // superadmin gives 5, admin 0, head 4, anything else 1.
        await gz.Database.ExecuteSqlRawAsync(@"
        UPDATE ""Users"" SET ""SelletorRole"" = CASE ""Role""
            WHEN 'superadmin' THEN 5 WHEN 'admin' THEN 0 WHEN 'head' THEN 4 ELSE 1 END
        WHERE ""SelletorRole"" IS NULL;
        UPDATE ""Users"" SET ""SelletorRole"" = 5 WHERE ""Username"" = 'admin' AND ""SelletorRole"" IS NULL;");

        var columns = new (string table, string column)[]
        {
            ("AccountingReports", "UploadedById"), ("ActCorrections", "CreatedByUserId"),
            ("ActSignings", "CreatedByUserId"), ("AuditLogs", "UserId"),
            ("Clients", "CreatedByUserId"), ("Consents", "CreatedByUserId"),
            ("Contracts", "CreatedByUserId"), ("ContractSignings", "CreatedByUserId"),
            ("ContractWorkflows", "PrintedByUserId"), ("ContractWorkflows", "SignedByUserId"),
            ("ContractWorkflows", "ScannedByUserId"), ("DashboardAdjustments", "CreatedByUserId"),
            ("Documents", "CreatedByUserId"), ("SignatureJournal", "ActorUserId"),
            ("WorkCompletionActs", "CreatedByUserId"),
        };
        try { await db.Database.ExecuteSqlRawAsync("ALTER TABLE \"DashboardAdjustments\" DROP CONSTRAINT IF EXISTS \"FK_DashboardAdjustments_Users_CreatedByUserId\""); }
        catch { }

        foreach (var (table, column) in columns)
        {
            var dataType = await db.Database
                .SqlQueryRaw<string>($"SELECT data_type AS \"Value\" FROM information_schema.columns WHERE table_schema='public' AND table_name='{table}' AND column_name='{column}'")
                .FirstOrDefaultAsync();
            // A missing column is skipped, and an integer column is taken as already converted, so
            // a rerun does not convert it twice.
            if (dataType == null || dataType == "integer") continue;
            // For example, one mapped user with Id 7 yields CASE "UserId" WHEN '<guid>' THEN 7
            // ELSE NULL END, and any unmapped Guid becomes NULL.
            var caseSql = map.Count > 0
                ? $"CASE \"{column}\" " + string.Join(" ", map.Select(kv => $"WHEN '{kv.Key}' THEN {kv.Value}")) + " ELSE NULL END"
                : "NULL";
            // The column is replaced by adding a New-suffixed integer column, filling it, dropping
            // the old column and renaming the new one into its place.
            await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{table}\" ADD COLUMN IF NOT EXISTS \"{column}New\" integer NULL");
            await db.Database.ExecuteSqlRawAsync($"UPDATE \"{table}\" SET \"{column}New\" = {caseSql}");
            await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{table}\" DROP COLUMN \"{column}\"");
            await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{table}\" RENAME COLUMN \"{column}New\" TO \"{column}\"");
        }

        await db.Database.ExecuteSqlRawAsync("DROP TABLE \"Users\"");
        // The column count is the length of the whole list, including columns skipped above.
        Console.WriteLine($"[UnifiedUsers] Готово: перенесено пользователей — {oldUsers.Count}, конвертировано колонок — {columns.Length}.");
    }
}
