/*
 * Integration tests for the reports API. They cover report figures, xlsx and PDF exports, manual
 * dashboard adjustments, accounting statement uploads, full data export and import, and the
 * automatic backup service. Sales are built through the same HTTP endpoints as real use: a
 * department with a signer, then a client, contract, act, signed workflow and optional closing.
 * Because the shared database may already hold other sales for today, figures are compared as
 * differences between snapshots taken before and after. Adjustment tests use a period far from
 * today so that no real sales fall into it. The import test starts a second factory on its own
 * empty database.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using Ixdezo.Api.Selletor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;
using static Ixdezo.Api.Tests.SelletorTests;

namespace Ixdezo.Api.Tests;

/// <summary>Issue 11: Selletor reports and exports, manual adjustments, accounting statements, data backup.</summary>
[Collection("api")]
public class SelletorReportsTests(ApiFactory api)
{
    /// <summary>
    /// Computed once, as the current UTC date. It serves as both the start and end of a one-day
    /// report period.
    /// </summary>
    private static readonly string Today = DateTime.UtcNow.ToString("yyyy-MM-dd");

    /// <summary>A Selletor department of its own with a signer; without the «МС»/«ДР» prefix the dashboards count it as «organic».</summary>
    private static async Task<Guid> DepartmentAsync(HttpClient sys, string name, string prefix = "ОТ")
    {
        // A new department on each call, so its per-department rows hold only this test's data.
        var dep = (await Ok(await sys.PostAsJsonAsync("/api/selletor/departments", new { name, address = "ул. Отчётная, 1", numberPrefix = prefix }))).GetProperty("id").GetGuid();
        await Ok(await sys.PostAsJsonAsync("/api/selletor/signers", new { departmentId = dep, fullName = "Отчётов О.О.", position = "Заведующий" }));
        return dep;
    }

    /// <summary>Today's sale in a department: a client, a contract for two services (19 000 ₽, 15 procedures), its act, closed once the contract is signed.</summary>
    private static async Task<Guid> SaleAsync(HttpClient sys, Guid dep, string lastName, bool close = true)
    {
        // Each sale gets its own client, so unique-client counts go up by one per sale.
        var client = (await Ok(await sys.PostAsJsonAsync("/api/selletor/clients", new { lastName, firstName = "Анна" }))).GetProperty("id").GetGuid();
        var signer = (await Ok(await sys.GetAsync($"/api/selletor/departments/{dep}/signers")))[0].GetProperty("id").GetGuid();
        var items = new[] { new { serviceName = "Массаж отчётный", quantity = 10, unitPrice = 1500 }, new { serviceName = "ЛФК отчётная", quantity = 5, unitPrice = 800 } };
        var contract = (await Ok(await sys.PostAsJsonAsync("/api/selletor/contracts", new { clientId = client, contractTypeId = 1, departmentId = dep, signerId = signer, items })))
            .GetProperty("id").GetGuid();
        // The act is made from the contract's two lines, before signing. Closing needs the signed
        // date set on the next line.
        var act = (await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{contract}", null))).GetProperty("act").GetProperty("id").GetGuid();
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/contracts/{contract}/workflow", new { printedAt = DateTime.UtcNow, signedAt = DateTime.UtcNow }));
        if (close) await Ok(await sys.PutAsync($"/api/selletor/acts/{act}/close", null));
        return contract;
    }

    /// <summary>A number in a report by a dotted path ("mobile.revenue", "0.totalAmount"); 0 where the report has no such row.</summary>
    private static decimal Figure(JsonElement report, string path) => path.Split('.').Aggregate((JsonElement?)report, (e, key) =>
        e is not { } x ? null : x.ValueKind == JsonValueKind.Array ? (int.Parse(key) < x.GetArrayLength() ? x[int.Parse(key)] : null) : x.GetProperty(key))?.GetDecimal() ?? 0;

    /// <summary>
    /// One closed sale in a department with a mobile-service prefix must move every report figure
    /// by a known amount.
    /// </summary>
    [Fact]
    public async Task Report_figures_count_a_closed_sale_in_its_department_and_dashboard_segment()
    {
        var (sys, _) = await UserAsync(api, "rep_fig", SysAdmin);
        var dep = await DepartmentAsync(sys, "Выездная отчётная служба", "МС");
        string[] reports = ["summary", "dashboard", "dashboard-kpi", "workflow-funnel", "by-day", "by-month"];
        // Fetches the six reports in parallel and keys each response by report name.
        async Task<Dictionary<string, JsonElement>> Snapshot() => (await Task.WhenAll(reports.Select(async r =>
            (r, await Ok(await sys.GetAsync($"/api/selletor/reports/{r}?startDate={Today}&endDate={Today}")))))).ToDictionary(x => x.r, x => x.Item2);

        var before = await Snapshot();
        var contract = await SaleAsync(sys, dep, "Отчётова");
        var after = await Snapshot();
        (string Report, string Path, decimal Delta)[] expected =
        [
            ("summary", "contractsCount", 1), ("summary", "totalBudget", 19000), ("summary", "uniqueClients", 1), ("summary", "actsCount", 1),
            ("summary", "totalActsQuantity", 15), ("summary", "waitingScan", 1),
            ("dashboard", "mobile.reports", 1), ("dashboard", "mobile.protocols", 1), ("dashboard", "mobile.acts", 22800), ("dashboard", "other.reports", 0),
            ("dashboard-kpi", "mobile.contracts", 1), ("dashboard-kpi", "mobile.revenue", 19000), ("dashboard-kpi", "mobile.patients", 1),
            ("dashboard-kpi", "mobile.acts", 1), ("dashboard-kpi", "mobile.itemsSold", 15), ("dashboard-kpi", "organic.contracts", 0),
            ("workflow-funnel", "total", 1), ("workflow-funnel", "scanned", 1),
            ("by-day", "0.contractCount", 1), ("by-day", "0.totalAmount", 19000), ("by-day", "0.itemCount", 15),
            ("by-month", "0.contracts", 1), ("by-month", "0.revenue", 19000), ("by-month", "0.procedures", 15),
        ];
        // Compares whole tuples, so a failure names the report and path whose change was wrong.
        // Summary totals: 19000 and 10 + 5 = 15 procedures.
        Assert.Equal(expected, expected.Select(e => (e.Report, e.Path, Figure(after[e.Report], e.Path) - Figure(before[e.Report], e.Path))));

        // The by-department row for this department alone holds exactly this sale.
        var row = (await Ok(await sys.GetAsync($"/api/selletor/reports/by-department?startDate={Today}&endDate={Today}"))).EnumerateArray().Single(r => r.GetProperty("departmentId").GetGuid() == dep);
        Assert.Equal((1, 1, 19000m, 1, 15), (row.GetProperty("contractCount").GetInt32(), row.GetProperty("uniqueClients").GetInt32(),
            row.GetProperty("totalActAmount").GetDecimal(), row.GetProperty("actCount").GetInt32(), row.GetProperty("actItemCount").GetInt32()));
        var detail = (await Ok(await sys.GetAsync($"/api/selletor/reports/department-detail?startDate={Today}&endDate={Today}"))).EnumerateArray()
            .Single(r => r.GetProperty("departmentId").GetGuid() == dep).GetProperty("summary");
        Assert.Equal((1, 1, 15, 19000m), (detail.GetProperty("totalContracts").GetInt32(), detail.GetProperty("totalClients").GetInt32(),
            detail.GetProperty("totalProcedures").GetInt32(), detail.GetProperty("totalRevenue").GetDecimal()));
        var procedures = await Ok(await sys.GetAsync($"/api/selletor/reports/by-procedure?startDate={Today}&endDate={Today}&departmentId={dep}"));
        // Per service: 10 × 1500 = 15000 and 5 × 800 = 4000, listed in that order.
        Assert.Equal([("Массаж отчётный", 10, 15000m), ("ЛФК отчётная", 5, 4000m)], procedures.EnumerateArray()
            .Select(p => (p.GetProperty("serviceName").GetString(), p.GetProperty("totalQuantity").GetInt32(), p.GetProperty("revenue").GetDecimal())));

        // Удалённый договор (с его актами) выпадает из показателей, и из dashboard-kpi тоже
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/contracts/{contract}")).StatusCode);
        var kpi = await Ok(await sys.GetAsync($"/api/selletor/reports/dashboard-kpi?startDate={Today}&endDate={Today}"));
        // Deleting the contract also removes its act, and the KPI counts fall back to the before
        // values.
        Assert.Equal((0m, 0m), (Figure(kpi, "mobile.contracts") - Figure(before["dashboard-kpi"], "mobile.contracts"), Figure(kpi, "mobile.patients") - Figure(before["dashboard-kpi"], "mobile.patients")));
        var (plain, _) = await UserAsync(api, "rep_fig_plain", null);
        // A user with no role may not read the dashboard KPIs.
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.GetAsync($"/api/selletor/reports/dashboard-kpi?startDate={Today}&endDate={Today}")).StatusCode);

        // Незакрытый акт не входит ни в протоколы дашборда, ни в их ряд по дням
        await SaleAsync(sys, dep, "Незакрытова", close: false);
        var dash = await Ok(await sys.GetAsync($"/api/selletor/reports/dashboard?startDate={Today}&endDate={Today}"));
        // Reads the last entry of the daily protocols series. For a one-day period that is today.
        static decimal Protocols(JsonElement d) => d.GetProperty("mobileDaily").GetProperty("protocols").EnumerateArray().Last().GetDecimal();
        Assert.Equal((0m, 0m), (Figure(dash, "mobile.protocols") - Figure(before["dashboard"], "mobile.protocols"), Protocols(dash) - Protocols(before["dashboard"])));
    }

    /// <summary>
    /// Exports each report type as xlsx and PDF, and checks the daily and head-of-department sheets
    /// row by row.
    /// </summary>
    [Fact]
    public async Task Exports_in_xlsx_and_pdf_and_the_daily_and_head_of_department_sheets_hold_headers_rows_and_totals()
    {
        var (sys, _) = await UserAsync(api, "rep_exp", SysAdmin);
        var dep = await DepartmentAsync(sys, "Отд. выгрузок");
        await SaleAsync(sys, dep, "Выгрузкина");
        Task<byte[]> Get(string path) => sys.GetByteArrayAsync($"/api/selletor/reports/{path}");
        // Reads the first worksheet's used rows, cells 1 to 14, as displayed text. No-break spaces
        // used as thousands separators become plain spaces, so "1 500,00" compares as written.
        static List<string[]> Rows(byte[] xlsx) => new XLWorkbook(new MemoryStream(xlsx)).Worksheet(1).RowsUsed()
            .Select(r => r.Cells(1, 14).Select(c => c.GetFormattedString().Replace('\u00A0', ' ')).ToArray()).ToList();

        var period = $"startDate={Today}&endDate={Today}&departmentId={dep}";
        foreach (var (type, header) in new[] { ("summary", "Показатель"), ("by-department", "Отделение"), ("by-day", "Дата"), ("by-month", "Месяц"), ("by-procedure", "Услуга") })
        {
            var rows = Rows(await Get($"export/{type}?format=excel&{period}"));
            var pdf = ContractsTests.PdfText(await Get($"export/{type}?{period}"));
            // rows[1] is the second used row, which holds the column headers.
            Assert.Contains(header, rows[1]);
            Assert.Contains(header, pdf);
            // The summary export ends with a revenue line, and every other type ends with a total
            // row.
            Assert.Contains(type == "summary" ? "Выручка, ₽" : "ИТОГО", string.Join(" ", rows.SelectMany(r => r)));
            Assert.Contains(type == "summary" ? "Выручка" : "ИТОГО", pdf);
        }
        var byProcedure = Rows(await Get($"export/by-procedure?format=excel&{period}"));
        // The first data row after the headers: row number, service, quantity 10, price 1500 and
        // sum 15000, in comma-decimal format.
        Assert.Equal(["1", "Массаж отчётный", "10", "1 500,00", "15 000,00"], byProcedure[2][..5]);
        // The total row sums quantities to 15 and amounts to 19000. It shows a dash where a unit
        // price would be.
        Assert.Equal(["", "ИТОГО", "15", "—", "19 000,00"], byProcedure[^1][..5]);
        Assert.Contains(Rows(await Get($"export/by-department?format=excel&{period}")), r => r[..6].SequenceEqual(["Отд. выгрузок", "1", "1", "1", "15", "19 000,00"]));
        // An unknown export type gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.GetAsync($"/api/selletor/reports/export/unknown?format=excel")).StatusCode);

        // The daily summary for one department and date. Its response is parsed as xlsx.
        var daily = Rows(await Get($"daily-summary/{dep}?date={Today}"));
        Assert.Equal("Получатель услуг", daily[2][4]);
        // Only the numbered rows are service lines, one per contract line, and sorting makes the
        // check order-free.
        Assert.Equal(["ЛФК отчётная", "Массаж отчётный"], daily.Where(r => r[0] is "1" or "2").Select(r => r[5]).Order());
        Assert.Equal(("Итого", "19,000.00"), (daily[^1][1], daily[^1][10])); // числовая ячейка, формат #,##0.00

        var head = Rows(await Get($"head-of-department?departmentId={dep}&startDate={Today}&endDate={Today}"));
        Assert.Contains(head, r => r[1].StartsWith("Итого за "));
        Assert.Equal(("ИТОГО", "15", "19,000.00"), (head[^1][1], head[^1][6], head[^1][10]));
        // The client appears on two rows, one for each service in the contract.
        Assert.Equal(2, head.Count(r => r[3] == "Выгрузкина Анна"));

        // Договор, чей акт закрыт завтрашним днём, в сегодняшней сводке не идёт ещё и «без акта»
        var late = await SaleAsync(sys, dep, "Позднякова", close: false);
        // The act already exists, so from-contract returns it. update-fact then closes it with
        // tomorrow's date.
        var lateAct = (await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{late}", null))).GetProperty("act").GetProperty("id").GetGuid();
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/acts/{lateAct}/update-fact", new { closingDate = DateTime.UtcNow.AddDays(1) }));
        // Today's daily total is unchanged. The contract, signed today but closed tomorrow, is not
        // also counted today as one without an act.
        Assert.Equal(daily[^1][10], Rows(await Get($"daily-summary/{dep}?date={Today}"))[^1][10]);

        // Акт по договору без отделения, заключённому до начала периода, — в строке «Без отделения»
        var client = (await Ok(await sys.PostAsJsonAsync("/api/selletor/clients", new { lastName = "Безотделова", firstName = "Анна" }))).GetProperty("id").GetGuid();
        // No department or signer is given, so the contract belongs to no department.
        var noDept = (await Ok(await sys.PostAsJsonAsync("/api/selletor/contracts", new { clientId = client, contractTypeId = 1, items = new[] { new { serviceName = "ЛФК", quantity = 1, unitPrice = 800 } } }))).GetProperty("id").GetGuid();
        // Taken after the contract is created, so the contract falls before the period start and
        // only the act, created next, falls inside it.
        var since = DateTime.UtcNow.ToString("o");
        await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{noDept}", null));
        Assert.Contains(Rows(await Get($"export/by-department?format=excel&startDate={since}&endDate={Today}")), r => r[0] == "Без отделения");
        // The JSON report shows the no-department row with an empty Guid as its id.
        Assert.Contains((await Ok(await sys.GetAsync($"/api/selletor/reports/by-department?startDate={since}&endDate={Today}"))).EnumerateArray(), r => r.GetProperty("departmentId").GetGuid() == Guid.Empty);
    }

    /// <summary>
    /// Manual adjustments shift report figures. Both the delta format and the adjustmentType/amount
    /// format are exercised.
    /// </summary>
    [Fact]
    public async Task Manual_adjustments_are_listed_with_department_and_author_updated_deleted_and_move_the_report_figures()
    {
        var (sys, _) = await UserAsync(api, "rep_adj", SysAdmin);
        var (deputy, _) = await UserAsync(api, "rep_adj_dd", DeputyDirector);
        var dep = await DepartmentAsync(sys, "Отд. корректировок");
        // The period lies far ahead of today, so only the adjustment can affect these figures.
        const string url = "/api/selletor/dashboard-adjustments", period = "startDate=2031-03-10&endDate=2031-03-11";
        async Task<JsonElement> Report(string name) => await Ok(await sys.GetAsync($"/api/selletor/reports/{name}?{period}"));
        async Task<JsonElement> Row(string name) => (await Report(name)).EnumerateArray().Single(r => r.GetProperty("departmentId").GetGuid() == dep);

        // Новый формат: только поправки, без adjustmentType
        var id = (await Ok(await sys.PostAsJsonAsync(url, new { departmentId = dep, revenueDelta = 5000, contractsDelta = 2, actsDelta = 1, proceduresDelta = 3, reason = "ручной ввод", date = "2031-03-11" })))
            .GetProperty("id").GetGuid();
        var listed = (await Ok(await sys.GetAsync(url))).EnumerateArray().Single(a => a.GetProperty("id").GetGuid() == id);
        Assert.Equal(("Отд. корректировок", "ФИО rep_adj"), (listed.GetProperty("departmentName").GetString(), listed.GetProperty("createdByUserName").GetString()));

        var row = await Row("by-department");
        // The department row shows exactly the adjustment: 2 contracts, 5000 revenue, 1 act and 3
        // procedures.
        Assert.Equal((2, 5000m, 1, 3), (row.GetProperty("contractCount").GetInt32(), row.GetProperty("totalActAmount").GetDecimal(),
            row.GetProperty("actCount").GetInt32(), row.GetProperty("actItemCount").GetInt32()));
        var detail = await Row("department-detail");
        Assert.Equal(5000m, detail.GetProperty("summary").GetProperty("totalRevenueWithAdjustments").GetDecimal());
        // dailyBreakdown[1] is the second day of the two-day period, the adjustment's date.
        Assert.True(detail.GetProperty("dailyBreakdown")[1].GetProperty("hasAdjustment").GetBoolean());
        var day = (await Report("by-day"))[1];
        Assert.Equal(("2031-03-11", 2, 5000m), (day.GetProperty("date").GetString(), day.GetProperty("contractCount").GetInt32(), day.GetProperty("totalAmount").GetDecimal()));
        // The department's prefix is not a mobile or child one, so the adjustment's revenue lands
        // in the organic segment.
        Assert.Equal(5000m, (await Report("dashboard-kpi")).GetProperty("organic").GetProperty("revenue").GetDecimal());

        // Прежний формат: AdjustmentType «sub» и Amount — выручка уменьшается
        await Ok(await sys.PutAsJsonAsync($"{url}/{id}", new { departmentId = dep, adjustmentType = "sub", amount = 700, date = "2031-03-10" }));
        // Rewritten as a subtraction of 700, the adjustment gives −700 revenue. The earlier
        // contract delta no longer applies, so the contract count is 0.
        Assert.Equal((-700m, 0), ((await Row("by-department")).GetProperty("totalActAmount").GetDecimal(), (await Row("by-department")).GetProperty("contractCount").GetInt32()));

        // An adjustment with no delta or amount is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync(url, new { departmentId = dep, reason = "пусто", date = "2031-03-11" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await deputy.PostAsJsonAsync(url, new { departmentId = dep, revenueDelta = 1, reason = "только просмотр", date = "2031-03-11" })).StatusCode);
        // An unknown department id is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync(url, new { departmentId = Guid.NewGuid(), revenueDelta = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"{url}/{id}")).StatusCode);
        // After deletion the department's revenue is back to 0, and a second delete gives 404.
        Assert.Equal(0m, (await Row("by-department")).GetProperty("totalActAmount").GetDecimal());
        Assert.Equal(HttpStatusCode.NotFound, (await sys.DeleteAsync($"{url}/{id}")).StatusCode);
    }

    /// <summary>
    /// An accountant uploads and deletes statements. A deputy director may list, download and
    /// export them but may neither upload nor delete.
    /// </summary>
    [Fact]
    public async Task Accounting_statements_are_uploaded_listed_downloaded_mapped_zipped_and_deleted()
    {
        var (sys, _) = await UserAsync(api, "rep_stm_sys", SysAdmin);
        var (acc, _) = await UserAsync(api, "rep_stm", Accountant);
        var (deputy, _) = await UserAsync(api, "rep_stm_dd", DeputyDirector);
        var dep = await DepartmentAsync(sys, "Отд. выписок");
        var pdf = "%PDF-1.4 выписка"u8.ToArray();
        // Builds a multipart upload for this department with a fixed report date and notes. Only
        // the file name varies.
        MultipartFormDataContent Upload(string name)
        {
            var form = ContractsTests.Form(pdf, name, ("departmentId", dep.ToString()), ("reportDate", "2031-04-07"), ("notes", "касса"));
            form.First().Headers.ContentType = new("application/pdf"); // как у браузера
            return form;
        }
        const string url = "/api/selletor/accounting-reports";

        var wrongType = await acc.PostAsync($"{url}/upload", Upload("v.txt"));
        Assert.Equal(HttpStatusCode.BadRequest, wrongType.StatusCode);
        // The 400 response lists the allowed extensions.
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
        // With includeWeekends every day of the period is listed.
        Assert.Equal(4, (await Ok(await deputy.GetAsync($"{url}/missing?startDate=2031-04-05&endDate=2031-04-08&includeWeekends=true"))).GetProperty("matrix").GetArrayLength());

        var zip = await deputy.GetAsync($"{url}/export-zip?startDate=2031-04-01&endDate=2031-04-30&departmentId={dep}");
        using (var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync()))
            Assert.Equal("Отд. выписок/2031-04-07/v.pdf", Assert.Single(archive.Entries).FullName);

        Assert.Equal(HttpStatusCode.Forbidden, (await deputy.DeleteAsync($"{url}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await acc.DeleteAsync($"{url}/{id}")).StatusCode);
        // Once deleted, the statement can no longer be downloaded.
        Assert.Equal(HttpStatusCode.NotFound, (await deputy.GetAsync($"{url}/{id}/download")).StatusCode);
    }

    /// <summary>The program on empty databases of its own.</summary>
    private class ImportFactory() : ApiFactory(Db + "_import");

    /// <summary>
    /// A full data export, imported into a factory with its own empty database, must bring back the
    /// contract with its client, act, departments and contract types.
    /// </summary>
    [Fact]
    public async Task Exported_data_imported_into_an_empty_module_database_come_back()
    {
        var (sys, _) = await UserAsync(api, "rep_bkp", SysAdmin);
        var (acc, _) = await UserAsync(api, "rep_bkp_acc", Accountant);
        var dep = await DepartmentAsync(sys, "Отд. резервных копий");
        var contract = await SaleAsync(sys, dep, "Резервова");
        // Adds a contract type, so the export's contract types have ids that the last check can
        // compare.
        await Ok(await sys.PostAsJsonAsync("/api/selletor/contract-types", new { name = "Тип резервной копии" }));

        Assert.Equal(HttpStatusCode.Forbidden, (await acc.GetAsync("/api/selletor/data/export")).StatusCode);
        var export = await sys.GetAsync("/api/selletor/data/export");
        var json = await export.Content.ReadAsByteArrayAsync();
        Assert.Equal("application/json", export.Content.Headers.ContentType?.MediaType);
        // The export also holds users.
        Assert.Contains(JsonSerializer.Deserialize<JsonElement>(json).GetProperty("users").EnumerateArray(), u => u.GetProperty("login").GetString() == "rep_bkp");

        await using var empty = new ImportFactory();
        // The target needs an admin of its own, created under the same login.
        var (target, _) = await UserAsync(empty, "rep_bkp", SysAdmin);
        Assert.Equal(HttpStatusCode.NotFound, (await target.GetAsync($"/api/selletor/contracts/{contract}")).StatusCode);
        // An empty JSON object is not accepted as an import.
        Assert.Equal(HttpStatusCode.BadRequest, (await target.PostAsync("/api/selletor/data/import", ContractsTests.Form("{}"u8.ToArray(), "b.json"))).StatusCode);

        await Ok(await target.PostAsync("/api/selletor/data/import", ContractsTests.Form(json, "b.json")));
        var restored = await Ok(await target.GetAsync($"/api/selletor/contracts/{contract}"));
        Assert.Equal((19000m, 2), (restored.GetProperty("totalAmount").GetDecimal(), restored.GetProperty("items").GetArrayLength()));
        var client = restored.GetProperty("clientId").GetGuid();
        Assert.Equal("Резервова", (await Ok(await target.GetAsync($"/api/selletor/clients/{client}"))).GetProperty("lastName").GetString());
        // The act comes back with status 2, closed as it was in the source.
        Assert.Equal(2, Assert.Single((await Ok(await target.GetAsync($"/api/selletor/acts?clientId={client}"))).EnumerateArray()).GetProperty("status").GetInt32());
        var departments = await Ok(await target.GetAsync("/api/selletor/departments"));
        // Department counts match between source and target, and the source department keeps its
        // id.
        Assert.Equal((await Ok(await sys.GetAsync("/api/selletor/departments"))).GetArrayLength(), departments.GetArrayLength());
        Assert.Contains(departments.EnumerateArray(), d => d.GetProperty("id").GetGuid() == dep);
        // новый тип договора получает id после загруженных
        var type = await Ok(await target.PostAsJsonAsync("/api/selletor/contract-types", new { name = "Тип после загрузки" }));
        var types = JsonSerializer.Deserialize<JsonElement>(json).GetProperty("contractTypes").EnumerateArray();
        // A type created after import gets an id above every imported one, so the id sequence is
        // moved past the loaded rows.
        Assert.True(type.GetProperty("id").GetInt32() > types.Max(t => t.GetProperty("id").GetInt32()));
    }

    /// <summary>
    /// Auto-backup settings are stored. Run by hand, the service then writes a backup once the
    /// scheduled time has passed and keeps only the newest files.
    /// </summary>
    [Fact]
    public async Task Auto_backup_settings_are_saved_and_when_enabled_and_due_the_service_writes_a_file_keeping_the_last_n()
    {
        var (sys, _) = await UserAsync(api, "rep_auto", SysAdmin);
        var (acc, _) = await UserAsync(api, "rep_auto_acc", Accountant);
        const string url = "/api/selletor/data/auto-backup";
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.GetAsync(url)).StatusCode);

        var folder = Directory.CreateTempSubdirectory("selletor-backup").FullName;
        // Three old backup files. Their names carry timestamps earlier than any new backup, so
        // sorting by name puts them first.
        string[] old = ["selletor_backup_20000101_000000.json", "selletor_backup_20000102_000000.json", "selletor_backup_20000103_000000.json"];
        foreach (var name in old) File.WriteAllText(Path.Combine(folder, name), "{}");
        // Keep 2 with a schedule at 00:00, so a run today is already due.
        await Ok(await sys.PutAsJsonAsync(url, new { enabled = true, scheduleHour = 0, scheduleMinute = 0, backupFolder = folder, keepLastN = 2 }));
        var saved = await Ok(await sys.GetAsync(url));
        Assert.Equal((true, folder, 2), (saved.GetProperty("enabled").GetBoolean(), saved.GetProperty("backupFolder").GetString(), saved.GetProperty("keepLastN").GetInt32()));
        try
        {
            // Срок (00:00) уже наступил: первый же обход пишет копию и оставляет две последние
            var service = new AutoBackupService(api.Services.GetRequiredService<IServiceScopeFactory>(), NullLogger<AutoBackupService>.Instance);
            await service.StartAsync(default);
            string[] files = old;
            // Polls every 100 ms, at most 100 times (about 10 seconds), until exactly two files
            // remain.
            for (var i = 0; i < 100 && (files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!).Length != 2; i++)
                await Task.Delay(100);
            await service.StopAsync(default);
            // The newest old file survives, and the new backup sorts after it.
            Assert.Equal(old[2], files[0]);
            // The new file is JSON holding a clients array.
            Assert.True(JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(folder, files[1]))).GetProperty("clients").ValueKind == JsonValueKind.Array);
        }
        finally
        {
            // Runs even if the checks fail. It turns auto-backup off again in the shared settings
            // for later tests.
            await Ok(await sys.PutAsJsonAsync(url, new { enabled = false, scheduleHour = 2, scheduleMinute = 0, backupFolder = folder, keepLastN = 10 }));
        }
    }
}
