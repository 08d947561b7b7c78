using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Ixdezo.Api.Selletor.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;
using static Ixdezo.Api.Tests.SelletorTests;

namespace Ixdezo.Api.Tests;

/// <summary>Issue 11: Selletor reports and exports, manual adjustments, accounting statements, data backup.</summary>
[Collection("api")]
public class SelletorReportsTests(ApiFactory api)
{
    /// <summary>A Selletor department of its own: no «МС»/«ДР» prefix, so the dashboards count it as «organic».</summary>
    private static async Task<Guid> DepartmentAsync(HttpClient sys, string name) =>
        (await Ok(await sys.PostAsJsonAsync("/api/selletor/departments", new { name, address = "ул. Отчётная, 1", numberPrefix = "ОТ" }))).GetProperty("id").GetGuid();

    [Fact]
    public async Task Manual_adjustments_are_listed_with_department_and_author_updated_deleted_and_move_the_report_figures()
    {
        var (sys, _) = await UserAsync(api, "rep_adj", SysAdmin);
        var dep = await DepartmentAsync(sys, "Отд. корректировок");
        const string url = "/api/selletor/dashboard-adjustments", period = "startDate=2031-03-10&endDate=2031-03-11";
        async Task<JsonElement> Report(string name) => await Ok(await sys.GetAsync($"/api/selletor/reports/{name}?{period}"));
        async Task<JsonElement> Row(string name) => (await Report(name)).EnumerateArray().Single(r => r.GetProperty("departmentId").GetGuid() == dep);

        // Новый формат: только поправки, без adjustmentType
        var id = (await Ok(await sys.PostAsJsonAsync(url, new { departmentId = dep, revenueDelta = 5000, contractsDelta = 2, actsDelta = 1, proceduresDelta = 3, reason = "ручной ввод", date = "2031-03-11" })))
            .GetProperty("id").GetGuid();
        var listed = (await Ok(await sys.GetAsync(url))).EnumerateArray().Single(a => a.GetProperty("id").GetGuid() == id);
        Assert.Equal(("Отд. корректировок", "ФИО rep_adj"), (listed.GetProperty("departmentName").GetString(), listed.GetProperty("createdByUserName").GetString()));

        var row = await Row("by-department");
        Assert.Equal((2, 5000m, 1, 3), (row.GetProperty("contractCount").GetInt32(), row.GetProperty("totalActAmount").GetDecimal(),
            row.GetProperty("actCount").GetInt32(), row.GetProperty("actItemCount").GetInt32()));
        var detail = await Row("department-detail");
        Assert.Equal(5000m, detail.GetProperty("summary").GetProperty("totalRevenueWithAdjustments").GetDecimal());
        Assert.True(detail.GetProperty("dailyBreakdown")[1].GetProperty("hasAdjustment").GetBoolean());
        var day = (await Report("by-day"))[1];
        Assert.Equal(("2031-03-11", 2, 5000m), (day.GetProperty("date").GetString(), day.GetProperty("contractCount").GetInt32(), day.GetProperty("totalAmount").GetDecimal()));
        Assert.Equal(5000m, (await Report("dashboard-kpi")).GetProperty("organic").GetProperty("revenue").GetDecimal());

        // Прежний формат: AdjustmentType «sub» и Amount — выручка уменьшается
        await Ok(await sys.PutAsJsonAsync($"{url}/{id}", new { departmentId = dep, adjustmentType = "sub", amount = 700, date = "2031-03-10" }));
        Assert.Equal((-700m, 0), ((await Row("by-department")).GetProperty("totalActAmount").GetDecimal(), (await Row("by-department")).GetProperty("contractCount").GetInt32()));

        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync(url, new { departmentId = dep, reason = "пусто", date = "2031-03-11" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync(url, new { departmentId = Guid.NewGuid(), revenueDelta = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"{url}/{id}")).StatusCode);
        Assert.Equal(0m, (await Row("by-department")).GetProperty("totalActAmount").GetDecimal());
        Assert.Equal(HttpStatusCode.NotFound, (await sys.DeleteAsync($"{url}/{id}")).StatusCode);
    }

    [Fact]
    public async Task Accounting_statements_are_uploaded_listed_downloaded_mapped_zipped_and_deleted()
    {
        var (sys, _) = await UserAsync(api, "rep_stm_sys", SysAdmin);
        var (acc, _) = await UserAsync(api, "rep_stm", Accountant);
        var (deputy, _) = await UserAsync(api, "rep_stm_dd", DeputyDirector);
        var dep = await DepartmentAsync(sys, "Отд. выписок");
        var pdf = "%PDF-1.4 выписка"u8.ToArray();
        MultipartFormDataContent Upload(string name)
        {
            var form = ContractsTests.Form(pdf, name, ("departmentId", dep.ToString()), ("reportDate", "2031-04-07"), ("notes", "касса"));
            form.First().Headers.ContentType = new("application/pdf"); // как у браузера
            return form;
        }
        const string url = "/api/selletor/accounting-reports";

        var wrongType = await acc.PostAsync($"{url}/upload", Upload("v.txt"));
        Assert.Equal(HttpStatusCode.BadRequest, wrongType.StatusCode);
        Assert.Contains(".pdf, .jpg", await wrongType.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, (await deputy.PostAsync($"{url}/upload", Upload("v.pdf"))).StatusCode);
        var id = (await Ok(await acc.PostAsync($"{url}/upload", Upload("v.pdf")))).GetProperty("id").GetGuid();

        var listed = Assert.Single((await Ok(await deputy.GetAsync($"{url}?departmentId={dep}"))).EnumerateArray());
        Assert.Equal(("ФИО rep_stm", "касса"), (listed.GetProperty("uploadedByName").GetString(), listed.GetProperty("notes").GetString()));
        Assert.Equal(pdf, await (await deputy.GetAsync($"{url}/{id}/download")).Content.ReadAsByteArrayAsync());

        // Матрица: суббота и воскресенье пропускаются, пока их не попросят
        var missing = await Ok(await deputy.GetAsync($"{url}/missing?startDate=2031-04-05&endDate=2031-04-08"));
        var matrix = missing.GetProperty("matrix").EnumerateArray().ToDictionary(d => d.GetProperty("date").GetString()!,
            d => d.GetProperty("departments").EnumerateArray().Single(x => x.GetProperty("departmentId").GetGuid() == dep).GetProperty("hasUpload").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["2031-04-07"] = true, ["2031-04-08"] = false }, matrix);
        Assert.Equal(4, (await Ok(await deputy.GetAsync($"{url}/missing?startDate=2031-04-05&endDate=2031-04-08&includeWeekends=true"))).GetProperty("matrix").GetArrayLength());

        var zip = await deputy.GetAsync($"{url}/export-zip?startDate=2031-04-01&endDate=2031-04-30&departmentId={dep}");
        using (var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync()))
            Assert.Equal("Отд. выписок/2031-04-07/v.pdf", Assert.Single(archive.Entries).FullName);

        Assert.Equal(HttpStatusCode.Forbidden, (await deputy.DeleteAsync($"{url}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await acc.DeleteAsync($"{url}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await deputy.GetAsync($"{url}/{id}/download")).StatusCode);
    }

    /// <summary>The program on the test ГЗ database (the same users and tokens) with a Selletor database of its own.</summary>
    private class ImportFactory : WebApplicationFactory<Program>
    {
        public ImportFactory()
        {
            using var pg = new NpgsqlConnection(Conn + "postgres");
            pg.Open();
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {Db}_import_selletor WITH (FORCE)", pg).ExecuteNonQuery();
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:Default", Conn + Db);
            builder.UseSetting("ConnectionStrings:Selletor", Conn + Db + "_import_selletor");
        }
    }

    [Fact]
    public async Task Exported_data_imported_into_an_empty_module_database_come_back()
    {
        var (sys, _) = await UserAsync(api, "rep_bkp", SysAdmin);
        var (acc, _) = await UserAsync(api, "rep_bkp_acc", Accountant);
        var client = (await Ok(await sys.PostAsJsonAsync("/api/selletor/clients", new { lastName = "Резервов", firstName = "Копий" }))).GetProperty("id").GetGuid();
        var dep = await DepartmentAsync(sys, "Отд. резервных копий");

        Assert.Equal(HttpStatusCode.Forbidden, (await acc.GetAsync("/api/selletor/data/export")).StatusCode);
        var export = await sys.GetAsync("/api/selletor/data/export");
        var json = await export.Content.ReadAsByteArrayAsync();
        Assert.Equal("application/json", export.Content.Headers.ContentType?.MediaType);
        Assert.Contains(JsonSerializer.Deserialize<JsonElement>(json).GetProperty("users").EnumerateArray(), u => u.GetProperty("login").GetString() == "rep_bkp");

        await using var empty = new ImportFactory();
        var target = empty.CreateClient();
        target.DefaultRequestHeaders.Authorization = sys.DefaultRequestHeaders.Authorization;
        Assert.Equal(HttpStatusCode.NotFound, (await target.GetAsync($"/api/selletor/clients/{client}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await target.PostAsync("/api/selletor/data/import", ContractsTests.Form("{}"u8.ToArray(), "b.json"))).StatusCode);

        await Ok(await target.PostAsync("/api/selletor/data/import", ContractsTests.Form(json, "b.json")));
        Assert.Equal("Резервов", (await Ok(await target.GetAsync($"/api/selletor/clients/{client}"))).GetProperty("lastName").GetString());
        var departments = await Ok(await target.GetAsync("/api/selletor/departments"));
        Assert.Equal((await Ok(await sys.GetAsync("/api/selletor/departments"))).GetArrayLength(), departments.GetArrayLength());
        Assert.Contains(departments.EnumerateArray(), d => d.GetProperty("id").GetGuid() == dep);
    }

    [Fact]
    public async Task Auto_backup_settings_are_saved_and_when_enabled_and_due_the_service_writes_a_file_keeping_the_last_n()
    {
        var (sys, _) = await UserAsync(api, "rep_auto", SysAdmin);
        var (acc, _) = await UserAsync(api, "rep_auto_acc", Accountant);
        const string url = "/api/selletor/data/auto-backup";
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.GetAsync(url)).StatusCode);

        var folder = Directory.CreateTempSubdirectory("selletor-backup").FullName;
        string[] old = ["selletor_backup_20000101_000000.json", "selletor_backup_20000102_000000.json", "selletor_backup_20000103_000000.json"];
        foreach (var name in old) File.WriteAllText(Path.Combine(folder, name), "{}");
        await Ok(await sys.PutAsJsonAsync(url, new { enabled = true, scheduleHour = 0, scheduleMinute = 0, backupFolder = folder, keepLastN = 2 }));
        var saved = await Ok(await sys.GetAsync(url));
        Assert.Equal((true, folder, 2), (saved.GetProperty("enabled").GetBoolean(), saved.GetProperty("backupFolder").GetString(), saved.GetProperty("keepLastN").GetInt32()));
        try
        {
            // Срок (00:00) уже наступил: первый же обход пишет копию и оставляет две последние
            var service = new AutoBackupService(api.Services.GetRequiredService<IServiceScopeFactory>(), NullLogger<AutoBackupService>.Instance);
            await service.StartAsync(default);
            string[] files = old;
            for (var i = 0; i < 100 && (files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!).Length != 2; i++)
                await Task.Delay(100);
            await service.StopAsync(default);
            Assert.Equal(old[2], files[0]);
            Assert.True(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(folder, files[1]))).GetProperty("clients").ValueKind == JsonValueKind.Array);
        }
        finally
        {
            await Ok(await sys.PutAsJsonAsync(url, new { enabled = false, scheduleHour = 2, scheduleMinute = 0, backupFolder = folder, keepLastN = 10 }));
        }
    }
}
