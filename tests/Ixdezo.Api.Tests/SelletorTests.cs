/*
 * Integration tests for the Selletor module, driven over HTTP through the shared ApiFactory host.
 * Most tests start with UserAsync, which creates a department and a user with a given Selletor
 * role and returns a logged-in client. Other helpers change one cell of the role-permission matrix
 * or post a multipart file. The tests cover role gating, reference data, the price list and its
 * CSV and XLSX imports, client records with their audit rows, and a start-up merge of a prepared
 * legacy Selletor database. Some tests open a DI scope to read or reset rows through
 * SelletorDbContext directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using Ixdezo.Api.Data;
using Ixdezo.Api.Selletor.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;

namespace Ixdezo.Api.Tests;

/// <summary>
/// xUnit gives every class in the "api" collection the same ApiFactory and does not run them in
/// parallel with each other, so data such as the seeded price list is shared across tests.
/// </summary>
[Collection("api")]
public class SelletorTests(ApiFactory api)
{
    /// <summary>
    /// Integer selletorRole values sent to api/users. The legacy test shows that a merged user with
    /// 5 gets the "superadmin" role and one with 1 gets "employee". A user with DeputyDirector
    /// cannot create clients until the matrix grants create_clients.
    /// </summary>
    internal const int SysAdmin = 5, Accountant = 1, DeputyDirector = 3;

    /// <summary>
    /// Body for POST /api/users. Every user gets the password "secret1", which UserAsync then uses
    /// to log in. A null selletorRole gives a user who is refused by Selletor endpoints.
    /// </summary>
    private static object NewUser(string username, int departmentId, int? selletorRole) =>
        new { username, password = "secret1", role = "employee", fullName = "ФИО " + username, position = "Сотрудник", departmentId, phone = "+7 999 100-00-08", selletorRole };

    /// <summary>A ГЗ user with a Selletor role (or none), logged in.</summary>
    internal static async Task<(HttpClient Client, JsonElement User)> UserAsync(ApiFactory api, string username, int? selletorRole)
    {
        var admin = await api.AdminAsync();
        // Each call creates its own department named from the username and reads its integer id
        // from the response, so callers pass distinct usernames.
        var dep = (await Ok(await admin.PostAsJsonAsync("/api/departments", new { name = "ПУ " + username, code = "ПУ" }))).GetProperty("id").GetInt32();
        var user = await Ok(await admin.PostAsJsonAsync("/api/users", NewUser(username, dep, selletorRole)));
        // Returns the client together with the created user JSON, so tests can change one property
        // and PUT the whole object back.
        return (await api.LoginAsync(username, "secret1"), user);
    }

    /// <summary>
    /// Sends a single-entry list in the matrix update. The status is returned unchecked, so callers
    /// can assert Forbidden for a user without manage_permissions.
    /// </summary>
    internal static Task<HttpResponseMessage> SetPermissionAsync(HttpClient client, string role, string key, bool allowed) =>
        client.PutAsJsonAsync("/api/selletor/permissions", new { permissions = new[] { new { role, permissionKey = key, isAllowed = allowed } } });

    internal static async Task<HttpResponseMessage> PostFileAsync(HttpClient client, string url, byte[] bytes, string name)
    {
        // The part is named "file" and carries the given file name; the byte content is sent as
        // is.
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };
        return await client.PostAsync(url, form);
    }

    [Fact]
    public async Task A_selletor_role_set_through_api_users_opens_the_module_and_the_matrix_grants_and_revokes()
    {
        var (sys, _) = await UserAsync(api, "sel_sys", SysAdmin);
        var matrix = await Ok(await sys.GetAsync("/api/selletor/permissions"));
        // The seeded matrix must already let SysAdmin manage permissions, or none of the later
        // grants in this test could be made.
        Assert.Contains(matrix.EnumerateArray(), p => p.GetProperty("role").GetString() == "SysAdmin"
            && p.GetProperty("permissionKey").GetString() == "manage_permissions" && p.GetProperty("isAllowed").GetBoolean());

        // Без роли ПУ — отказ; роль выдаётся через api/users
        var (plain, user) = await UserAsync(api, "sel_plain", null);
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.PostAsJsonAsync("/api/selletor/clients", new { lastName = "А", firstName = "Б" })).StatusCode);
        var admin = await api.AdminAsync();
        // Converts the user JSON into a dictionary so the PUT resends every field unchanged except
        // the overridden one. JsonElement values serialize back as the same JSON.
        var u = user.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
        u["selletorRole"] = DeputyDirector;
        await Ok(await admin.PutAsJsonAsync($"/api/users/{user.GetProperty("id").GetInt32()}", u));

        // Роль без права — отказ, пока матрица его не даст; без manage_permissions матрицу не видно и не изменить
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.PostAsJsonAsync("/api/selletor/clients", new { lastName = "А", firstName = "Б" })).StatusCode);
        // Holding a Selletor role is not enough: reading or writing the matrix also needs
        // manage_permissions, which DeputyDirector lacks.
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.GetAsync("/api/selletor/permissions")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SetPermissionAsync(plain, "DeputyDirector", "create_clients", true)).StatusCode);
        await Ok(await SetPermissionAsync(sys, "DeputyDirector", "create_clients", true));
        await Ok(await plain.PostAsJsonAsync("/api/selletor/clients", new { lastName = "Права", firstName = "Тест" }));
        // Revoking the grant takes effect on the very next request, so the refusal below shows the
        // right is looked up per request.
        await Ok(await SetPermissionAsync(sys, "DeputyDirector", "create_clients", false));
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.PostAsJsonAsync("/api/selletor/clients", new { lastName = "А", firstName = "Б" })).StatusCode);

        // Отключённый пользователь отклоняется и со своим ещё действующим токеном
        var (off, offUser) = await UserAsync(api, "sel_off", SysAdmin);
        var o = offUser.EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
        // The client from UserAsync still holds the token it got while active. The following
        // Forbidden shows that the active flag is checked beyond the token itself.
        o["isActive"] = false;
        await Ok(await admin.PutAsJsonAsync($"/api/users/{offUser.GetProperty("id").GetInt32()}", o));
        Assert.Equal(HttpStatusCode.Forbidden, (await off.GetAsync("/api/selletor/permissions")).StatusCode);
    }

    [Fact]
    public async Task Reference_data_is_seeded_and_departments_with_numbering_and_signers_are_maintained()
    {
        var (sys, _) = await UserAsync(api, "sel_refs", SysAdmin);
        var types = await Ok(await sys.GetAsync("/api/selletor/contract-types"));
        Assert.Contains(types.EnumerateArray(), t => t.GetProperty("name").GetString() == "Платные соц. услуги (дети)"
            && t.GetProperty("isSocial").GetBoolean() && t.GetProperty("isForChildren").GetBoolean());
        var seeded = await Ok(await sys.GetAsync("/api/selletor/departments"));
        // Assert.Subset takes the superset first: the three prefixes must all appear among the
        // seeded departments, and others may exist too.
        Assert.Subset(seeded.EnumerateArray().Select(d => d.GetProperty("numberPrefix").GetString()).ToHashSet(), new HashSet<string?> { "ВР", "ДР", "МС" });
        Assert.True((await Ok(await sys.GetAsync("/api/selletor/signers"))).GetArrayLength() >= 6);

        // Only the name and isForChildren are sent; a positive integer id shows the type was
        // stored.
        var type = await Ok(await sys.PostAsJsonAsync("/api/selletor/contract-types", new { name = "Платные тест-типы", isForChildren = true }));
        Assert.True(type.GetProperty("id").GetInt32() > 0);

        var dep = await Ok(await sys.PostAsJsonAsync("/api/selletor/departments", new { name = "Отд. справочников", address = "ул. Первая", numberPrefix = "СП" }));
        // When position and digit count are omitted on create, the department defaults to a
        // "Start" prefix position and 4 digits.
        Assert.Equal("Start", dep.GetProperty("numberPrefixPosition").GetString());
        Assert.Equal(4, dep.GetProperty("contractNumberDigits").GetInt32());
        // Department ids are GUIDs, unlike the integer ids of contract types and GZ users.
        var depId = dep.GetProperty("id").GetGuid();
        // The PUT sends every field, so the response must echo the new position, start number and
        // digit count.
        var updated = await Ok(await sys.PutAsJsonAsync($"/api/selletor/departments/{depId}",
            new { name = "Отд. справочников", address = "ул. Вторая", numberPrefix = "СП", numberPrefixPosition = "End", contractNumberStart = 100, contractNumberDigits = 5 }));
        Assert.Equal("End", updated.GetProperty("numberPrefixPosition").GetString());
        Assert.Equal(100, updated.GetProperty("contractNumberStart").GetInt32());

        var signer = await Ok(await sys.PostAsJsonAsync("/api/selletor/signers",
            new { departmentId = depId, fullName = "Подписантов С.С.", position = "Заведующий", authorityNumber = "12", authorityDate = "2026-01-10" }));
        var signerId = signer.GetProperty("id").GetGuid();
        // The update omits the authority number and date, and only the changed position is checked
        // afterwards.
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/signers/{signerId}", new { departmentId = depId, fullName = "Подписантов С.С.", position = "Директор" }));
        var listed = await Ok(await sys.GetAsync($"/api/selletor/departments/{depId}/signers"));
        Assert.Equal("Директор", listed[0].GetProperty("position").GetString());
        // Deleting returns 204 and removes the signer from the department's list, which comes back
        // empty.
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/signers/{signerId}")).StatusCode);
        Assert.Equal(0, (await Ok(await sys.GetAsync($"/api/selletor/departments/{depId}/signers"))).GetArrayLength());

        var (acc, _) = await UserAsync(api, "sel_refs_acc", Accountant);
        // An Accountant is refused both reference-data writes.
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.PostAsJsonAsync("/api/selletor/departments", new { name = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.PostAsJsonAsync("/api/selletor/contract-types", new { name = "x" })).StatusCode);
    }

    [Fact]
    public async Task Price_list_create_update_deactivate_import_csv_and_replace_from_xlsx_with_bundles()
    {
        var (sys, _) = await UserAsync(api, "sel_price", SysAdmin);
        var (acc, _) = await UserAsync(api, "sel_price_acc", Accountant);
        // The scope and DbContext live for the whole test so the finally block can restore the
        // shared price list with them.
        using var scope = api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SelletorDbContext>();
        // Records the ids of the currently active services before the replace imports below
        // deactivate them.
        var activeBefore = await db.Services.Where(s => s.IsActive).Select(s => s.Id).ToListAsync();
        Assert.True(activeBefore.Count >= 225);

        // With no code, the service gets a generated code starting with "SRV-".
        var plain = await Ok(await sys.PostAsJsonAsync("/api/selletor/services", new { name = "ЛФК цена-тест", price = 1600, durationMinutes = 30, category = "ЛФК" }));
        Assert.StartsWith("SRV-", plain.GetProperty("code").GetString());
        // This entry sends an empty code and gets a "KPLX-" code instead, so the generated prefix
        // depends on the entry and not only on whether a code is missing.
        var bundle = await Ok(await sys.PostAsJsonAsync("/api/selletor/services", new { code = "", name = "Комплекс цена-тест", price = 5000, durationMinutes = 60, category = "К" }));
        Assert.StartsWith("KPLX-", bundle.GetProperty("code").GetString());
        var id = plain.GetProperty("id").GetGuid();
        // durationMinutes is left out of the PUT, and the assertion below shows it keeps 30 rather
        // than being reset.
        var changed = await Ok(await sys.PutAsJsonAsync($"/api/selletor/services/{id}", new { code = "PT-1", name = "ЛФК цена-тест", price = 1700, category = "ЛФК" }));
        Assert.Equal(1700, changed.GetProperty("price").GetDecimal());
        Assert.Equal(30, changed.GetProperty("durationMinutes").GetInt32());
        // After a 204 delete, the service no longer appears in GET /api/selletor/services.
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/services/{id}")).StatusCode);
        Assert.DoesNotContain((await Ok(await sys.GetAsync("/api/selletor/services"))).EnumerateArray(), s => s.GetProperty("id").GetGuid() == id);
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.DeleteAsync($"/api/selletor/services/{bundle.GetProperty("id").GetGuid()}")).StatusCode);

        // Semicolon-separated rows of name, price and an optional code. The first row sets CSV-PT,
        // which the next assertion looks for; the second row has no code.
        await Ok(await PostFileAsync(sys, "/api/selletor/services/import-csv", "Озон цена-тест;2500;CSV-PT\nКоктейль цена-тест;300\n"u8.ToArray(), "p.csv"));
        Assert.Contains((await Ok(await sys.GetAsync("/api/selletor/services"))).EnumerateArray(), s => s.GetProperty("code").GetString() == "CSV-PT");

        // Прайс: две услуги и комплекс с ними же ниже заголовка (массаж в нём без кода)
        static byte[] Price(int massage, int lfk)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Прайс");
            object[][] rows = [["Код", "Наименование услуги", "Цена"], ["P1001", "Массаж прайс-тест", massage], ["P1002", "ЛФК прайс-тест", lfk],
                ["P1003", "Комплекс «Прайс-тест»", 2100], ["", "Массаж прайс-тест", massage], ["P1002", "ЛФК прайс-тест", lfk]];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < 3; c++) ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            return ms.ToArray();
        }
        var xlsx = Price(1500, 800);

        Assert.Equal(HttpStatusCode.Forbidden, (await PostFileAsync(acc, "/api/selletor/services/analyze-xlsx", xlsx, "p.xlsx")).StatusCode);
        var analysis = await Ok(await PostFileAsync(sys, "/api/selletor/services/analyze-xlsx", xlsx, "p.xlsx"));
        // Five data rows follow the header, and none of their services exists before the first
        // import, so all five are counted as not found.
        Assert.Equal(5, analysis.GetProperty("notFoundCount").GetInt32());
        try
        {
            var import = await Ok(await PostFileAsync(sys, "/api/selletor/services/import-xlsx-replace", xlsx, "p.xlsx"));
            // Only three services are added: the two rows under the bundle describe its components
            // and do not create new entries.
            Assert.Equal(3, import.GetProperty("added").GetInt32());
            var active = await Ok(await sys.GetAsync("/api/selletor/services"));
            // Replace leaves only the file's services active, which is why the seeded ids must be
            // reactivated in finally.
            Assert.Equal(["P1001", "P1002", "P1003"], active.EnumerateArray().Select(s => s.GetProperty("code").GetString()).Order());
            var kplx = active.EnumerateArray().First(s => s.GetProperty("code").GetString() == "P1003").GetProperty("id").GetGuid();
            var items = await Ok(await sys.GetAsync($"/api/selletor/services/{kplx}/bundle-items"));
            // The code-less massage row was resolved to P1001 by name, giving components in file
            // order.
            Assert.Equal(["P1001", "P1002"], items.EnumerateArray().Select(i => i.GetProperty("code").GetString()));

            // Новые цены: комплекс собирается из действующих услуг, а не из только что снятых
            await Ok(await PostFileAsync(sys, "/api/selletor/services/import-xlsx-replace", Price(1400, 900), "p.xlsx"));
            // The P1003 id is read again after the second replace instead of reusing kplx from the
            // first import.
            kplx = (await Ok(await sys.GetAsync("/api/selletor/services"))).EnumerateArray().First(s => s.GetProperty("code").GetString() == "P1003").GetProperty("id").GetGuid();
            items = await Ok(await sys.GetAsync($"/api/selletor/services/{kplx}/bundle-items"));
            // Components carry the new prices 1400 and 900, not 1500 and 800 from the services the
            // second replace just deactivated.
            Assert.Equal([1400m, 900m], items.EnumerateArray().Select(i => i.GetProperty("price").GetDecimal()));
        }
        finally
        {
            // Прайс общий для всех тестов: возвращаем прежний набор активных услуг
            await db.Services.Where(s => activeBefore.Contains(s.Id)).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, true));
        }
    }

    [Fact]
    public async Task Clients_adult_and_child_are_created_found_updated_and_deleted_with_audit_rows()
    {
        var (sys, user) = await UserAsync(api, "sel_clients", SysAdmin);
        // legalCapacityStatus is sent as the integer 0.
        var adult = await Ok(await sys.PostAsJsonAsync("/api/selletor/clients", new
        {
            lastName = "Клиентов", firstName = "Аудит", middleName = "Тестович", dateOfBirth = "1980-01-02", phone = "+79990001122",
            passportSeries = "4500", passportNumber = "987123", address = "г. Москва", legalCapacityStatus = 0
        }));
        var child = await Ok(await sys.PostAsJsonAsync("/api/selletor/clients", new
        {
            lastName = "Клиентов", firstName = "Малыш", dateOfBirth = "2018-05-06", birthCertificateSeries = "II-МЮ", birthCertificateNumber = "775533",
            birthCertificateIssueDate = "2018-05-20", guardianFullName = "Опекунова Мария", guardianRelation = "мать", guardianPhone = "+79990002233"
        }));
        var childId = child.GetProperty("id").GetGuid();

        // Both words must match, each in a different field: the surname and the birth certificate
        // number. The lower-case query shows case is ignored, and only the child has that
        // certificate number, so exactly one hit comes back.
        var found = await Ok(await sys.GetAsync("/api/selletor/clients?search=" + Uri.EscapeDataString("клиентов 775533")));
        Assert.Equal(childId, Assert.Single(found.EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Single((await Ok(await sys.GetAsync("/api/selletor/clients?search=" + Uri.EscapeDataString("опекунова")))).EnumerateArray());

        // clearGuardian empties the guardian fields. The omitted birth certificate fields are
        // kept, as the next assertion shows.
        var cleared = await Ok(await sys.PutAsJsonAsync($"/api/selletor/clients/{childId}", new { lastName = "Клиентов", firstName = "Малыш", phone = "+79990003344", clearGuardian = true }));
        Assert.Equal(JsonValueKind.Null, cleared.GetProperty("guardianFullName").ValueKind);
        Assert.Equal("775533", cleared.GetProperty("birthCertificateNumber").GetString());
        // After clearing, the guardian's name no longer finds the child.
        Assert.Empty((await Ok(await sys.GetAsync("/api/selletor/clients?search=" + Uri.EscapeDataString("опекунова")))).EnumerateArray());

        var (acc, _) = await UserAsync(api, "sel_clients_acc", Accountant);
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.DeleteAsync($"/api/selletor/clients/{childId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.PutAsJsonAsync($"/api/selletor/clients/{childId}", new { lastName = "X", firstName = "Y" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/clients/{childId}")).StatusCode);
        // After the 204 delete, GET by id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await sys.GetAsync($"/api/selletor/clients/{childId}")).StatusCode);

        using var scope = api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SelletorDbContext>();
        // AuditLogs stores EntityId as text, so the GUIDs are converted to strings before the
        // Contains filter.
        var ids = new[] { adult.GetProperty("id").GetGuid().ToString(), childId.ToString() };
        var audit = await db.AuditLogs.Where(a => a.EntityType == "Client" && ids.Contains(a.EntityId)).OrderBy(a => a.CreatedAt).ToListAsync();
        // Ordered by CreatedAt: the adult's Create, the child's Create, then the child's Update
        // and Delete; the refused Accountant calls leave no rows.
        Assert.Equal(["Create", "Create", "Update", "Delete"], audit.Select(a => a.Action));
        // UserId holds the integer GZ user id, not a Selletor-side id.
        Assert.All(audit, a => Assert.Equal(user.GetProperty("id").GetInt32(), a.UserId));
        Assert.All(audit, a => Assert.Equal("ФИО sel_clients", a.UserName)); // имя подставляет SelletorAuthBridge
    }

    /// <summary>The program on databases of its own, for a Selletor database prepared before start.</summary>
    private class LegacyFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Connection string prefix without a database name; the database is appended by the
        /// callers below.
        /// </summary>
        public const string Conn = "Host=localhost;Port=5432;Username=ixdezo;Password=ixdezo;Database=";
        /// <summary>
        /// Takes the base name from IXDEZO_TEST_DB when set and appends "_legacy", and the Selletor
        /// database appends "_selletor" to that.
        /// </summary>
        public static readonly string Db = (Environment.GetEnvironmentVariable("IXDEZO_TEST_DB") ?? "ixdezo_test") + "_legacy";

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // UseSetting overrides both connection strings, so this host never touches the shared
            // test databases.
            builder.UseSetting("ConnectionStrings:Default", Conn + Db);
            builder.UseSetting("ConnectionStrings:Selletor", Conn + Db + "_selletor");
        }
    }

    [Fact]
    public async Task Start_up_merges_old_selletor_users_into_the_gz_table_and_makes_user_ids_integers()
    {
        // Connects to the "postgres" database to drop both legacy databases. WITH (FORCE) ends
        // other sessions that would otherwise block the drop.
        using (var pg = new NpgsqlConnection(LegacyFactory.Conn + "postgres"))
        {
            pg.Open();
            foreach (var name in new[] { LegacyFactory.Db, LegacyFactory.Db + "_selletor" })
                new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", pg).ExecuteNonQuery();
        }
        // Points a SelletorDbContext straight at the legacy Selletor database, outside any host.
        var options = new DbContextOptionsBuilder<SelletorDbContext>().UseNpgsql(LegacyFactory.Conn + LegacyFactory.Db + "_selletor").Options;
        await using (var old = new SelletorDbContext(options))
        {
            // База ПУ прежней версии: свои пользователи с uuid-ключами, ссылки на них — uuid
            await old.Database.MigrateAsync();
            // The real BCrypt hash of "old-pass" is embedded in the SQL, so the old credentials
            // work after the merge.
            var hash = BCrypt.Net.BCrypt.HashPassword("old-pass");
            await old.Database.ExecuteSqlRawAsync($"""
                ALTER TABLE "Clients" ALTER COLUMN "CreatedByUserId" TYPE uuid USING NULL;
                ALTER TABLE "AuditLogs" ALTER COLUMN "UserId" TYPE uuid USING NULL;
                CREATE TABLE "Users" ("Id" uuid PRIMARY KEY, "Login" text NOT NULL, "PasswordHash" text NOT NULL, "FullName" text NOT NULL,
                    "Role" integer NOT NULL, "IsActive" boolean NOT NULL, "CreatedAt" timestamptz NOT NULL);
                INSERT INTO "Users" VALUES ('11111111-1111-1111-1111-111111111111', 'oldsys', '{hash}', 'Старый Сисадмин', 5, true, now()),
                                           ('22222222-2222-2222-2222-222222222222', 'oldacc', '{hash}', 'Старый Бухгалтер', 1, true, now());
                INSERT INTO "Clients" ("Id", "LastName", "FirstName", "LegalCapacityStatus", "IsDeleted", "CreatedByUserId", "CreatedAt")
                    VALUES ('33333333-3333-3333-3333-333333333333', 'Старый', 'Клиент', 0, false, '22222222-2222-2222-2222-222222222222', now());
                INSERT INTO "AuditLogs" ("Id", "UserId", "UserName", "Action", "EntityType", "CreatedAt")
                    VALUES ('44444444-4444-4444-4444-444444444444', '11111111-1111-1111-1111-111111111111', 'oldsys', 'Create', 'Client', now());
                """);
        }

        // Building the factory and creating the first client starts the host, which runs the
        // merge.
        await using var app = new LegacyFactory();
        var login = await Ok(await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "oldsys", password = "old-pass" }));
        var sys = app.CreateClient();
        sys.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());
        // The merged user with Selletor role 5 gets the GZ role "superadmin".
        Assert.Equal("superadmin", login.GetProperty("user").GetProperty("role").GetString());
        Assert.Single((await Ok(await sys.GetAsync("/api/selletor/clients"))).EnumerateArray(), c => c.GetProperty("lastName").GetString() == "Старый");
        await Ok(await sys.GetAsync("/api/selletor/permissions"));

        using var scope = app.Services.CreateScope();
        var gz = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var users = await gz.Users.ToDictionaryAsync(u => u.Username);
        Assert.Equal((5, "superadmin"), (users["oldsys"].SelletorRole, users["oldsys"].Role));
        Assert.Equal((1, "employee"), (users["oldacc"].SelletorRole, users["oldacc"].Role));
        var db = scope.ServiceProvider.GetRequiredService<SelletorDbContext>();
        // The client's uuid reference to the second old user has become the integer id of the
        // merged "oldacc" user; the audit row's reference is checked the same way below.
        Assert.Equal(users["oldacc"].Id, (await db.Clients.SingleAsync()).CreatedByUserId);
        Assert.Equal(users["oldsys"].Id, (await db.AuditLogs.SingleAsync(a => a.UserName == "oldsys")).UserId);
        // EF Core's scalar SqlQueryRaw needs the column named "Value". The count covers every
        // column of a remaining Users table plus any CreatedByUserId or UserId column still typed
        // uuid, so 0 means the table is gone and both columns were converted.
        var leftovers = await db.Database.SqlQueryRaw<int>("""
            SELECT COUNT(*)::int AS "Value" FROM information_schema.columns
            WHERE table_schema = 'public' AND (table_name = 'Users' OR data_type = 'uuid' AND column_name IN ('CreatedByUserId', 'UserId'))
            """).SingleAsync();
        Assert.Equal(0, leftovers);
    }
}
