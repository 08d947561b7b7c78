/*
 * Integration tests over HTTP for the procedure catalogue, route sheets built from a contract and
 * its department's procedures, uploaded scans of signed papers, and the audit log. The internal
 * helpers chain together. DepartmentAsync, given a name and code, returns a department id, a
 * signer id and a name. ContractAsync adds a client and a template and posts a contract.
 * SheetAsync opens a route sheet on that contract. Tests then tick entries, close and reopen
 * sheets, upload and archive scans, and read the audit log. Alongside the data, they check which
 * roles and departments are refused.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Ixdezo.Api.Data;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;
using static Ixdezo.Api.Tests.ContractsTests;

namespace Ixdezo.Api.Tests;

/// <summary>Issue 5: procedures and route sheets, scans of signed papers, the audit log (backups: BackupsTests).</summary>
[Collection("api")]
public class RouteSheetsTests(ApiFactory api)
{
    /// <summary>
    /// Adds a procedure to a department at the given sort position and returns its id.
    /// </summary>
    internal static async Task<int> ProcedureAsync(HttpClient admin, int dep, string name, int sortOrder) =>
        (await Ok(await admin.PostAsJsonAsync("/api/procedures", new { departmentId = dep, name, sortOrder }))).GetProperty("id").GetInt32();

    /// <summary>
    /// Posts a contract built by ContractBody from a new client with the given last name, a
    /// template of the department and the contract number. Returns the contract id.
    /// </summary>
    internal static async Task<int> ContractAsync(HttpClient admin, (int Dep, int Signer, string Name) d, string lastName, string number) =>
        (await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(await ClientAsync(admin, lastName), d, await TemplateAsync(admin, d.Dep), number))))
        .GetProperty("id").GetInt32();

    /// <summary>
    /// departmentId is always sent as 0, yet the sheet is still listed under the contract's
    /// department. A null startDate is sent as JSON null.
    /// </summary>
    internal static async Task<int> SheetAsync(HttpClient admin, int contract, string? startDate = "2026-05-01") =>
        (await Ok(await admin.PostAsJsonAsync("/api/routesheets", new { contractId = contract, departmentId = 0, startDate }))).GetProperty("id").GetInt32();

    private static List<JsonElement> Entries(JsonElement sheet) => sheet.GetProperty("entries").EnumerateArray().ToList();

    /// <summary>
    /// Finds the one entry for a procedure on a day, comparing only the date prefix "yyyy-MM-dd" of
    /// its timestamp. Single throws if there is no match or more than one.
    /// </summary>
    private static int Entry(JsonElement sheet, int procedure, string date) => Entries(sheet)
        .Single(e => e.GetProperty("procedureId").GetInt32() == procedure && e.GetProperty("date").GetString()!.StartsWith(date)).GetProperty("id").GetInt32();

    /// <summary>
    /// Creates a user in the given department with the fixed password and returns a client logged
    /// in as that user.
    /// </summary>
    private async Task<HttpClient> UserAsync(HttpClient admin, string username, string role, int dep, string phone)
    {
        await Ok(await admin.PostAsJsonAsync("/api/users", new { username, password = "secret1", role, fullName = "ФИО " + username, position = "Сотрудник", departmentId = dep, phone }));
        return await api.LoginAsync(username, "secret1");
    }

    [Fact]
    public async Task Procedure_catalogue_create_list_update_reorder_delete()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Процедурное", "ПЦ");
        var massage = await ProcedureAsync(admin, d.Dep, "Массаж", 1);
        var lfk = await ProcedureAsync(admin, d.Dep, "ЛФК", 2);
        // The name is stored trimmed, as the list below shows it without the surrounding spaces.
        await Ok(await admin.PutAsJsonAsync($"/api/procedures/{lfk}", new { departmentId = d.Dep, name = " ЛФК групповая ", sortOrder = 2 }));
        // Reorder sets each procedure's sortOrder and the list is sorted by it. With LFK at 1 and
        // massage at 5, LFK comes first.
        await Ok(await admin.PutAsJsonAsync("/api/procedures/reorder", new[] { new { id = massage, sortOrder = 5 }, new { id = lfk, sortOrder = 1 } }));
        var list = (await Ok(await admin.GetAsync($"/api/procedures/department/{d.Dep}"))).EnumerateArray().Select(p => p.GetProperty("name").GetString());
        Assert.Equal(["ЛФК групповая", "Массаж"], list);

        // Delete answers 204 and leaves one procedure in the department.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/procedures/{massage}")).StatusCode);
        Assert.Single((await Ok(await admin.GetAsync($"/api/procedures/department/{d.Dep}"))).EnumerateArray());
        var head = await UserAsync(admin, "proc_head", "head", d.Dep, "+7 999 500-00-01");
        // A head may not add procedures.
        Assert.Equal(HttpStatusCode.Forbidden, (await head.PostAsJsonAsync("/api/procedures", new { departmentId = d.Dep, name = "X", sortOrder = 3 })).StatusCode);
    }

    [Fact]
    public async Task Route_sheet_create_views_tick_batch_close_into_the_register_reopen_pdf()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Маршрутное", "МШ");
        var massage = await ProcedureAsync(admin, d.Dep, "Массаж", 1);
        var lfk = await ProcedureAsync(admin, d.Dep, "ЛФК", 2);
        var contract = await ContractAsync(admin, d, "Маршрутов", "51");
        var id = await SheetAsync(admin, contract);

        var detail = await Ok(await admin.GetAsync($"/api/routesheets/{id}/detail"));
        // Each of the two procedures gets 30 daily entries, so 2 × 30 = 60. printDates holds
        // working days only, skipping holidays and weekends.
        Assert.Equal(60, Entries(detail).Count);
        // 1 мая — праздник, 2–3 — выходные, 9 мая (суббота) перенесён на 11-е
        Assert.Equal(["2026-05-04", "2026-05-05", "2026-05-06", "2026-05-07", "2026-05-08", "2026-05-12"],
            detail.GetProperty("printDates").EnumerateArray().Take(6).Select(x => x.GetString()![..10]));

        // Toggle flips completion, and the first toggle of a new entry returns true.
        Assert.True((await Ok(await admin.PutAsync($"/api/routesheets/entries/{Entry(detail, massage, "2026-05-04")}/toggle", null))).GetProperty("completed").GetBoolean());
        // Completes two LFK entries in one call. specialistNames is a JSON string keyed by
        // procedure id, and dayComments is a JSON string keyed by date.
        await Ok(await admin.PostAsJsonAsync("/api/routesheets/entries/batch", new
        {
            routeSheetId = id,
            entries = new[] { new { entryId = Entry(detail, lfk, "2026-05-04"), completed = true, comment = " зал 2 " }, new { entryId = Entry(detail, lfk, "2026-05-05"), completed = true, comment = (string?)null } },
            specialistNames = $"{{\"{lfk}\":\"Петрова Е.А.\"}}",
            dayComments = "{\"2026-05-05\":\"перенос\"}",
        }));
        var byContract = await Ok(await admin.GetAsync($"/api/routesheets/contract/{contract}"));
        // Three entries are completed: one by the toggle and two by the batch. The comment comes
        // back trimmed.
        Assert.Equal(3, Entries(byContract).Count(e => e.GetProperty("completed").GetBoolean()));
        Assert.Equal("зал 2", Entries(byContract).Single(e => e.GetProperty("id").GetInt32() == Entry(detail, lfk, "2026-05-04")).GetProperty("comment").GetString());
        Assert.Equal("{\"2026-05-05\":\"перенос\"}", byContract.GetProperty("dayComments").GetString());
        // Person-days count days, not entries. The first day has two completed entries and the
        // second has one, which gives 2.
        Assert.Equal(2, (await Ok(await admin.GetAsync($"/api/routesheets?departmentId={d.Dep}"))).EnumerateArray().Single().GetProperty("personDays").GetInt32());

        // Setting the contract's close date here lets the sheet close. The sheet's person-days and
        // "closed" status then appear in the department register.
        await Ok(await admin.PutAsJsonAsync($"/api/contracts/{contract}/registry-extras", new { closeDate = "2026-05-12" }));
        Assert.Equal(2, (await Ok(await admin.PostAsync($"/api/routesheets/{id}/close", null))).GetProperty("personDays").GetInt32());
        var row = (await Ok(await admin.GetAsync($"/api/contracts/registry/{d.Dep}"))).EnumerateArray().Single();
        Assert.Equal((2, "closed"), (row.GetProperty("personDays").GetInt32(), row.GetProperty("routeSheetStatus").GetString()));
        // After closing, printDates shrinks to six, the working days up to the contract close date
        // set above.
        Assert.Equal(6, (await Ok(await admin.GetAsync($"/api/routesheets/{id}/detail"))).GetProperty("printDates").GetArrayLength());

        // The PDF text holds the client's full name, the specialist from the batch and the
        // person-day total.
        var pdf = PdfText(await admin.GetByteArrayAsync($"/api/routesheets/{id}/pdf"));
        Assert.Contains("Маршрутов Иван Иванович", pdf);
        Assert.Contains("Петрова Е.А.", pdf);
        Assert.Contains("Чел-дней: 2", pdf);

        // Reopening a closed sheet puts it back in draft.
        await Ok(await admin.PostAsync($"/api/routesheets/{id}/reopen", null));
        Assert.Equal("draft", (await Ok(await admin.GetAsync($"/api/routesheets/{id}/detail"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Route_sheet_rules_close_after_the_contract_locked_when_closed_reopen_needs_data_correction()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Правила МЛ", "ПМ");
        var massage = await ProcedureAsync(admin, d.Dep, "Массаж", 1);
        var contract = await ContractAsync(admin, d, "Закрытов", "61");
        // A sheet with no start date can be created.
        var id = await SheetAsync(admin, contract, null);
        // A second sheet for the same contract, or a sheet for an unknown contract, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/routesheets", new { contractId = contract, departmentId = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/routesheets", new { contractId = 999999, departmentId = 0 })).StatusCode);

        // процедура, добавленная позже, получает строки при открытии листа
        var bath = await ProcedureAsync(admin, d.Dep, "Ванны", 2);
        // A procedure added after the sheet was created gets its 30 entries when the detail is
        // opened, the same number as the older procedure.
        var detail = await Ok(await admin.GetAsync($"/api/routesheets/{id}/detail"));
        Assert.Equal((30, 30), (Entries(detail).Count(e => e.GetProperty("procedureId").GetInt32() == massage), Entries(detail).Count(e => e.GetProperty("procedureId").GetInt32() == bath)));

        // Closing is refused while the contract is still open. Terminating the contract is enough,
        // and nothing was ticked, so the result is 0 person-days.
        var close = await admin.PostAsync($"/api/routesheets/{id}/close", null);
        Assert.Equal(HttpStatusCode.BadRequest, close.StatusCode);
        Assert.Contains("Сначала закройте договор", await close.Content.ReadAsStringAsync());
        await Ok(await admin.PatchAsJsonAsync($"/api/contracts/{contract}/status", new { status = "terminated" }));
        Assert.Equal(0, (await Ok(await admin.PostAsync($"/api/routesheets/{id}/close", null))).GetProperty("personDays").GetInt32());

        // Entries of a closed sheet can be neither toggled nor changed by batch.
        var entry = Entries(detail)[0].GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsync($"/api/routesheets/entries/{entry}/toggle", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/routesheets/entries/batch", new { routeSheetId = id, entries = new[] { new { entryId = entry, completed = true } } })).StatusCode);
        var open = await SheetAsync(admin, await ContractAsync(admin, d, "Открытов", "62"));
        // In a batch on another sheet, an entry that belongs to a different sheet is skipped
        // rather than refused, so updated is 0.
        var batch = await Ok(await admin.PostAsJsonAsync("/api/routesheets/entries/batch", new { routeSheetId = open, entries = new[] { new { entryId = entry, completed = true } } }));
        Assert.Equal(0, batch.GetProperty("updated").GetInt32());
        // Closing an already closed sheet is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/routesheets/{id}/close", null)).StatusCode);

        var head = await UserAsync(admin, "rs_head", "head", d.Dep, "+7 999 500-00-02");
        // A head cannot reopen, an employee cannot create sheets, and a custom role with no flags
        // cannot get the PDF.
        Assert.Equal(HttpStatusCode.Forbidden, (await head.PostAsync($"/api/routesheets/{id}/reopen", null)).StatusCode);
        var employee = await UserAsync(admin, "rs_employee", "employee", d.Dep, "+7 999 500-00-03");
        Assert.Equal(HttpStatusCode.Forbidden, (await employee.PostAsJsonAsync("/api/routesheets", new { contractId = contract, departmentId = 0 })).StatusCode);
        await Ok(await admin.PostAsJsonAsync("/api/permissions", new { role = "rs_none", label = "Без прав" }));
        var none = await UserAsync(admin, "rs_none", "rs_none", d.Dep, "+7 999 500-00-08");
        Assert.Equal(HttpStatusCode.Forbidden, (await none.GetAsync($"/api/routesheets/{id}/pdf")).StatusCode);
    }

    [Fact]
    public async Task Scans_upload_list_download_archive_delete()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Сканирующее", "СК");
        var contract = await ContractAsync(admin, d, "Сканов", "71");
        var sheet = await SheetAsync(admin, contract);
        var head = await UserAsync(admin, "scan_head", "head", d.Dep, "+7 999 500-00-04");
        // The bytes begin with a PDF header, and the download below must return exactly these
        // bytes.
        var paper = "%PDF-1.4 договор"u8.ToArray();

        // Form builds a multipart body from the file and the extra fields. The scan records its
        // kind and the uploader's username.
        var up = await Ok(await head.PostAsync("/api/scans", Form(paper, "dogovor.pdf", ("kind", "contract"), ("contractId", $"{contract}"))));
        Assert.Equal(("contract", "scan_head"), (up.GetProperty("kind").GetString(), up.GetProperty("uploadedBy").GetString()));
        await Ok(await admin.PostAsync("/api/scans", Form("%PDF-1.4 лист"u8.ToArray(), "list.pdf", ("kind", "routesheet"), ("routeSheetId", $"{sheet}"))));

        // The q filter matches the client's last name. The contract number is the number followed
        // by the department code ("71" and "СК" give "71-СК").
        var rs = (await Ok(await head.GetAsync($"/api/scans?kind=routesheet&q=Сканов"))).EnumerateArray().Single();
        Assert.Equal((contract, sheet, "71-СК", "draft"), (rs.GetProperty("contractId").GetInt32(), rs.GetProperty("routeSheetId").GetInt32(),
            rs.GetProperty("contractNumber").GetString(), rs.GetProperty("routeSheetStatus").GetString()));
        Assert.Equal(2, (await Ok(await admin.GetAsync($"/api/scans?contractId={contract}"))).GetArrayLength());
        Assert.Equal(paper, await head.GetByteArrayAsync($"/api/scans/{up.GetProperty("id").GetInt32()}/download"));

        // The archive contains both scans of the department. Each entry is named from the kind,
        // contract number, client last name and original file name.
        var zip = new ZipArchive(new MemoryStream(await admin.GetByteArrayAsync($"/api/scans/archive?departmentId={d.Dep}")));
        Assert.Equal(["Договор_71-СК_Сканов_dogovor.pdf", "Маршрутный_лист_71-СК_Сканов_list.pdf"], zip.Entries.Select(e => e.FullName));

        // The uploading head can delete the scan, which leaves one for the contract.
        await Ok(await head.DeleteAsync($"/api/scans/{up.GetProperty("id").GetInt32()}"));
        Assert.Equal(1, (await Ok(await admin.GetAsync($"/api/scans?contractId={contract}"))).GetArrayLength());
    }

    [Fact]
    public async Task Scans_are_refused_without_the_department_claim_and_outside_the_own_department()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Своё", "СВЕ");
        var other = await DepartmentAsync(admin, "Соседнее", "СС");
        var contract = await ContractAsync(admin, d, "Чужаков", "81");
        // An upload without a kind is accepted for a contract.
        var scan = (await Ok(await admin.PostAsync("/api/scans", Form("%PDF"u8.ToArray(), "a.pdf", ("contractId", $"{contract}"))))).GetProperty("id").GetInt32();
        // A file that is not a PDF is refused. So is the route sheet kind without a routeSheetId.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/scans", Form("MZ"u8.ToArray(), "a.exe", ("kind", "contract"), ("contractId", $"{contract}")))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/scans", Form("%PDF"u8.ToArray(), "a.pdf", ("kind", "routesheet")))).StatusCode);

        // A head of another department is refused upload, download, delete and archive. Listing by
        // contract returns an empty result instead of 403.
        var stranger = await UserAsync(admin, "scan_stranger", "head", other.Dep, "+7 999 500-00-05");
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.PostAsync("/api/scans", Form("%PDF"u8.ToArray(), "b.pdf", ("kind", "contract"), ("contractId", $"{contract}")))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync($"/api/scans/{scan}/download")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.DeleteAsync($"/api/scans/{scan}")).StatusCode);
        Assert.Empty((await Ok(await stranger.GetAsync($"/api/scans?contractId={contract}"))).EnumerateArray());
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.GetAsync("/api/scans/archive")).StatusCode);

        // Без отделения API заводит только суперадминов; такая учётная запись (admin без отделения) — прямо в базе
        using (var scope = api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.Users.Add(new() { Username = "scan_nodept", PasswordHash = BCrypt.Net.BCrypt.HashPassword("secret1"), Role = "admin", FullName = "Без отделения", Position = "Администратор" });
            await db.SaveChangesAsync();
        }
        var nodept = await api.LoginAsync("scan_nodept", "secret1");
        // Without a department claim every scan endpoint answers 403, even for the admin role.
        Assert.Equal(HttpStatusCode.Forbidden, (await nodept.GetAsync("/api/scans")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await nodept.PostAsync("/api/scans", Form("%PDF"u8.ToArray(), "c.pdf", ("kind", "contract"), ("contractId", $"{contract}")))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await nodept.GetAsync("/api/scans/archive")).StatusCode);
    }

    [Fact]
    public async Task Audit_log_shows_actions_with_their_actor_newest_first_filtered_and_paged()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Журнальное", "ЖР");
        var contract = await ContractAsync(admin, d, "Журналов", "91");
        var id = await SheetAsync(admin, contract);
        await Ok(await admin.PatchAsJsonAsync($"/api/contracts/{contract}/status", new { status = "terminated" }));
        await Ok(await admin.PostAsync($"/api/routesheets/{id}/close", null));
        await Ok(await admin.PostAsync($"/api/routesheets/{id}/reopen", null));
        var head = await UserAsync(admin, "audit_head", "head", d.Dep, "+7 999 500-00-06");
        await Ok(await head.PostAsync("/api/scans", Form("%PDF"u8.ToArray(), "journal.pdf", ("kind", "routesheet"), ("routeSheetId", $"{id}"))));

        // dateFrom uses the round-trip "O" format and dateTo only the date. Actions from a moment
        // ago are still found, so the whole dateTo day is included.
        var log = await admin.GetAsync($"/api/audit-log?entity=routesheet&entityId={id}&dateFrom={DateTime.UtcNow.AddHours(-1):O}&dateTo={DateTime.UtcNow:yyyy-MM-dd}");
        // X-Total-Count gives the total before paging. For this sheet it counts the close and the
        // reopen, listed newest first.
        Assert.Equal("2", log.Headers.GetValues("X-Total-Count").Single());
        var rows = (await Ok(log)).EnumerateArray().ToList();
        Assert.Equal(["reopen", "close_routesheet"], rows.Select(r => r.GetProperty("action").GetString()));
        // Actor name and role are stored with each row, here the superadmin who reopened.
        Assert.Equal(("root", "superadmin"), (rows[0].GetProperty("actorUsername").GetString(), rows[0].GetProperty("actorRole").GetString()));

        var headId = (await Ok(await admin.GetAsync("/api/users"))).EnumerateArray().Single(u => u.GetProperty("username").GetString() == "audit_head").GetProperty("id").GetInt32();
        // Filtering by actor and action with one row per page still reports the full count.
        // diffJson holds the uploaded file name.
        var page = await admin.GetAsync($"/api/audit-log?actorUserId={headId}&action=upload_scan&page=1&limit=1");
        Assert.Equal("1", page.Headers.GetValues("X-Total-Count").Single());
        var upload = (await Ok(page)).EnumerateArray().Single();
        Assert.Equal(("ФИО audit_head", "head"), (upload.GetProperty("actorFullName").GetString(), upload.GetProperty("actorRole").GetString()));
        Assert.Contains("journal.pdf", upload.GetProperty("diffJson").GetString());
        // Page 2 with limit 1 returns the older of the sheet's two rows.
        Assert.Single((await Ok(await admin.GetAsync($"/api/audit-log?entity=routesheet&entityId={id}&page=2&limit=1"))).EnumerateArray());

        var employee = await UserAsync(admin, "audit_employee", "employee", d.Dep, "+7 999 500-00-07");
        // An employee has no access to the audit log.
        Assert.Equal(HttpStatusCode.Forbidden, (await employee.GetAsync("/api/audit-log")).StatusCode);
    }
}
