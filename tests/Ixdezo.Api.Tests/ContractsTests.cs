/*
 * Integration tests for the patient, document, template, contract, registry, legal-document and
 * dashboard endpoints, run through HTTP clients from the shared `ApiFactory`, checking JSON
 * bodies, status codes and the generated DOCX and PDF bytes. Small helpers chain together: a
 * department with its signer yields an (id, signer id, name) tuple that `ContractBody` combines
 * with a patient id and a template id into a contract request. In-memory Word builders supply
 * uploads, and the text and layout readers inspect what the server returns. All tests share the
 * "api" collection fixture, so data from other tests stays in place; assertions therefore filter
 * by unique names or compare counts before and after.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;

namespace Ixdezo.Api.Tests;

/// <summary>Issue 4: patients, their documents, templates, contracts and the register, legal documents, dashboard.</summary>
[Collection("api")]
public class ContractsTests(ApiFactory api)
{
    /// <summary>
    /// Contract template that exercises placeholder substitution and HTML-to-DOCX formatting: a
    /// 36pt left margin with a -18pt text-indent (expected as a 360-twip hanging indent), a 150%
    /// font size on a grey background (expected as 36 half-points, i.e. 18pt on a 12pt base, with
    /// no yellow highlight), bold inside a div, and a list nested in a list, which must come out as
    /// the last two body paragraphs.
    /// </summary>
    private const string ContractHtml = "<h1>Договор № {{Договор.Номер}}</h1><p>от {{Договор.Дата}}</p><p>Пациент: {{Пациент.ФИО}}</p>"
        + "<table><tr><td>{{Отделение.Название}}</td><td>{{Подписант.ФИО}}</td></tr></table>"
        + "<p style=\"margin-left:36pt;text-indent:-18pt\"><span style=\"font-size:150%;background-color:#eeeeee\">Примечание</span></p><div>Итого: <b>без НДС</b></div><ol><li>Пункт</li><ol><li>Подпункт</li></ol></ol>";

    /// <summary>
    /// Creates a department, then one signer bound to it, and returns both ids plus the name. The
    /// name is kept because dashboard trends are keyed by department name and expiring contracts
    /// are filtered by it.
    /// </summary>
    internal static async Task<(int Dep, int Signer, string Name)> DepartmentAsync(HttpClient admin, string name, string code)
    {
        // `Ok` comes from the static `ApiFactory` import and yields the response's JSON body, so
        // the id is read straight from it.
        var dep = (await Ok(await admin.PostAsJsonAsync("/api/departments", new { name, code }))).GetProperty("id").GetInt32();
        // The department id appears in both the route and the body; the power-of-attorney number
        // is sent empty.
        var signer = await Ok(await admin.PostAsJsonAsync($"/api/departments/{dep}/signers",
            new { departmentId = dep, fullName = "Подписантов Пётр Петрович", position = "Директор", powerOfAttorneyNumber = "" }));
        return (dep, signer.GetProperty("id").GetInt32(), name);
    }

    /// <summary>
    /// Anonymous request body for a patient. `legalRepresentative` stays null unless given, so a
    /// minor or incapacitated patient built without one is rejected by the API.
    /// </summary>
    private static object NewClient(string lastName, string birthDate, bool isIncapacitated = false, object? legalRepresentative = null) => new
    {
        lastName, firstName = "Иван", middleName = "Иванович", birthDate, isIncapacitated, legalRepresentative,
        actualAddressSameAsRegistration = true, phone = "+79001112233", gender = "male",
    };

    /// <summary>
    /// The default birth date makes the patient an adult, so no legal representative is needed.
    /// </summary>
    internal static async Task<int> ClientAsync(HttpClient admin, string lastName, string birthDate = "1980-05-01") =>
        (await Ok(await admin.PostAsJsonAsync("/api/clients", NewClient(lastName, birthDate)))).GetProperty("id").GetInt32();

    /// <summary>
    /// The template name is derived from the kind, e.g. "Шаблон act" for an act template. The HTML
    /// defaults to `ContractHtml`.
    /// </summary>
    internal static async Task<int> TemplateAsync(HttpClient admin, int dep, string html = ContractHtml, string kind = "contract") =>
        (await Ok(await admin.PostAsJsonAsync("/api/templates", new { name = "Шаблон " + kind, departmentId = dep, htmlContent = html, kind })))
        .GetProperty("id").GetInt32();

    /// <summary>
    /// Builds a contract request from a patient, a department tuple and a template. `htmlContent`
    /// is empty because the server renders the template itself. The fixed contract date keeps the
    /// rendered dates predictable. The bare number gets the department code appended by the server,
    /// e.g. "15" in department ДГ becomes "15-ДГ".
    /// </summary>
    internal static object ContractBody(int client, (int Dep, int Signer, string Name) d, int template, string number) =>
        new { clientId = client, departmentId = d.Dep, signerId = d.Signer, templateId = template, contractNumber = number, htmlContent = "", contractDate = "2026-07-01" };

    /// <summary>
    /// Builds a multipart upload with the bytes under the form field "file". Each extra (name,
    /// value) pair becomes a plain string field, e.g. ("clientId", "12").
    /// </summary>
    internal static MultipartFormDataContent Form(byte[] file, string fileName, params (string Name, string Value)[] fields)
    {
        // No content type is set on the file part, so the server can only judge the upload by its
        // file name and bytes.
        var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", fileName } };
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return form;
    }

    /// <summary>
    /// Builds a minimal Word document with one paragraph, holding one run, for each string.
    /// Placeholders stay intact because each string lands in a single text node.
    /// </summary>
    internal static byte[] Docx(params string[] paragraphs)
    {
        var ms = new MemoryStream();
        // The package is written into the stream when the `using` ends, so `ToArray` must come
        // after that block or the bytes would be incomplete.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(p => new Paragraph(new Run(new Text(p))))));
        return ms.ToArray();
    }

    /// <summary>
    /// Reads a DOCX back as text for comparison against expected strings.
    /// </summary>
    internal static string DocxText(byte[] docx)
    {
        using var doc = WordprocessingDocument.Open(new MemoryStream(docx), false);
        // Only direct body paragraphs are read, so table text is skipped. A tab contributes
        // nothing to `InnerText`: "Пациент:" followed by a tab and " X" reads as "Пациент: X".
        return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText));
    }

    /// <summary>The words of a PDF: its text shows glyph numbers, the fonts' ToUnicode maps turn them back into letters.</summary>
    internal static string PdfText(byte[] pdf)
    {
        // Fails early with a clear assertion when the server returned something other than a PDF,
        // such as an error body.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // `UnfilteredValue` gives each stream decompressed. Latin-1 maps every byte to one char,
        // so hex operators and font maps can be matched as text.
        var streams = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.ReadOnly).Internals.GetAllObjects()
            .OfType<PdfDictionary>().Where(d => d.Stream != null).Select(d => Encoding.Latin1.GetString(d.Stream.UnfilteredValue)).ToList();
        // Matches one-glyph ToUnicode ranges, where the start and end codes are equal (the `\1`
        // backreference), e.g. `<0012><0012><0041>` maps glyph 0x0012 to 'A'. When several fonts
        // reuse a glyph number, `GroupBy` keeps the first mapping found.
        var glyphs = streams.SelectMany(s => Regex.Matches(s, @"<([0-9A-F]{4})><\1><([0-9A-F]{4})>"))
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => (char)Convert.ToInt32(g.First().Groups[2].Value, 16));
        // Each hex string shown by `Tj` is cut into 4-digit glyph codes and mapped to letters;
        // unknown codes become '?'. Each shown string becomes one space-separated word. Strings
        // shown with `TJ` arrays are not read.
        return string.Join(" ", streams.SelectMany(s => Regex.Matches(s, @"<([0-9A-F]+)> Tj")).Select(m =>
            new string(m.Groups[1].Value.Chunk(4).Select(c => glyphs.GetValueOrDefault(new string(c), '?')).ToArray())));
    }

    /// <summary>A DOCX laid out in PDF: a justified paragraph with a hanging indent, red text and a tab, a numbered list
    /// resumed after a sub-item, a tall table row near the page bottom.</summary>
    internal static byte[] LayoutDocx()
    {
        // Paragraph with the given properties and a single run of text.
        static Paragraph P(string text, params OpenXmlElement[] props) => new(new ParagraphProperties(props), new Run(new Text(text)));
        // List item of numbering instance 1 at the given level. The sequence of levels 0, 1, 0
        // means the third item resumes the outer count and must render as "2.".
        static NumberingProperties Item(int level) => new(new NumberingLevelReference { Val = level }, new NumberingId { Val = 1 });
        var ms = new MemoryStream();
        // The first paragraph repeats "слово" 24 times so it wraps into several justified lines;
        // its 1440-twip left indent is 72pt and its 720-twip hanging indent is 36pt. The 9000-twip
        // spacing before "Ниже" is 450pt, which leaves too little room on page 1 for the table row
        // of twelve paragraphs.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(
                P(string.Join(" ", Enumerable.Repeat("слово", 24)), new Indentation { Left = "1440", Hanging = "720" }, new Justification { Val = JustificationValues.Both }),
                P("Слева"), new Paragraph(new Run(new RunProperties(new Color { Val = "FF0000" }), new Text("Красный"), new TabChar(), new Text("Справа"))),
                P("Первый", Item(0)), P("Вложенный", Item(1)), P("Второй", Item(0)), P("Ниже", new SpacingBetweenLines { Before = "9000" }),
                new Table(new TableRow(new TableCell(Enumerable.Range(0, 12).Select(_ => P("Строка")))))));
        // Read after the `using` block so the saved package is complete.
        return ms.ToArray();
    }

    /// <summary>Checks the PDF of <see cref="LayoutDocx"/> by the x of each shown word (the Td moves add up from each BT).</summary>
    internal static void AssertLayout(byte[] pdf)
    {
        // Concatenates every decoded stream so the text operators of all pages are scanned in
        // document order.
        var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.ReadOnly);
        var content = string.Concat(doc.Internals.GetAllObjects().OfType<PdfDictionary>().Where(d => d.Stream != null).Select(d => Encoding.Latin1.GetString(d.Stream.UnfilteredValue)));
        double x = 0;
        // Each `Td` moves relative to the start of the previous line, so summing the x offsets
        // since the last `BT` gives each string's absolute x; e.g. BT, "121.05 0 Td", "36 0 Td"
        // yields 121.05 and then 157.05. The `BT` resets produce zeros, which are filtered out,
        // and only `Td` moves directly followed by a hex string count.
        var xs = Regex.Matches(content, @"BT\n|(-?[\d.]+) -?[\d.]+ Td <").Select(m => m.Value == "BT\n" ? x = 0 : x += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).Where(v => v != 0).ToList();
        Assert.Equal(2, doc.PageCount); // the table row goes whole to the next page
        Assert.DoesNotMatch(@"/ca 0\s", Encoding.Latin1.GetString(pdf)); // the red text is not transparent
        Assert.Equal(121.05, xs[0], 2); // the first line outdented from the 72pt left indent by the 36pt hanging one
        Assert.Contains(xs, v => Math.Abs(v - 157.05) < 0.01); // the next lines at the left indent
        Assert.True(xs.Max() < 552.8); // justified lines end at the right margin
        Assert.True(xs[26] - xs[25] > 55); // «Справа» after «Красный» (45.6pt) and the tab
        Assert.Contains("2.", PdfText(pdf));
    }

    /// <summary>
    /// Search, paging, filters, update and delete of the patient register.
    /// </summary>
    [Fact]
    public async Task Patient_register_create_search_update_delete()
    {
        var admin = await api.AdminAsync();
        var created = await Ok(await admin.PostAsJsonAsync("/api/clients", NewClient("Регистров", "1980-05-01")));
        var id = created.GetProperty("id").GetInt32();
        // Only the first 10 characters are compared, so a date returned with a time part still
        // matches.
        Assert.Equal("1980-05-01", created.GetProperty("birthDate").GetString()![..10]);
        // A second patient whose surname contains the first, so the lowercase query below matches
        // both case-insensitively.
        await ClientAsync(admin, "Регистрова");

        // With two matches and one row per page, page 2 holds exactly one row, while
        // `X-Total-Count` still reports both.
        var found = await admin.GetAsync("/api/clients?q=регистров&gender=male&sortBy=birthDate&sortDir=desc&page=2&limit=1");
        Assert.Equal("2", found.Headers.GetValues("X-Total-Count").Single());
        Assert.Single((await Ok(found)).EnumerateArray());
        Assert.Empty((await Ok(await admin.GetAsync("/api/clients?q=регистров&gender=female"))).EnumerateArray());

        // The update changes the first name and adds a rehabilitation card with a disability
        // group.
        var updated = await Ok(await admin.PutAsJsonAsync($"/api/clients/{id}", new
        {
            lastName = "Регистров", firstName = "Пётр", birthDate = "1980-05-01", isIncapacitated = false, actualAddressSameAsRegistration = true,
            rehabilitationCard = new { disabilityGroup = "2", diagnosisCode = "G80" },
        }));
        Assert.Equal("Пётр", updated.GetProperty("firstName").GetString());
        // Only the updated patient has a disability group, so `disability=any` returns just that
        // one.
        Assert.Single((await Ok(await admin.GetAsync("/api/clients?q=регистров&disability=any"))).EnumerateArray());

        // A deleted patient must then be unknown to GET.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/clients/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/clients/{id}")).StatusCode);
    }

    /// <summary>
    /// Rules for legal representatives.
    /// </summary>
    [Fact]
    public async Task A_minor_or_incapacitated_patient_needs_a_legal_representative_dropped_once_of_age()
    {
        var admin = await api.AdminAsync();
        var rep = new { lastName = "Опекунова", firstName = "Анна", phone = "+79005550000" };
        // A birth date that makes the patient a minor is rejected without a representative.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/clients", NewClient("Малолетов", "2020-05-01"))).StatusCode);
        // An adult marked incapacitated is rejected without a representative.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/clients", NewClient("Недееспособнов", "1970-01-01", true))).StatusCode);

        var minor = await Ok(await admin.PostAsJsonAsync("/api/clients", NewClient("Малолетов", "2020-05-01", false, rep)));
        Assert.Equal("Опекунова", minor.GetProperty("legalRepresentative").GetProperty("lastName").GetString());
        // The companion name is built from the representative's last and first name.
        Assert.Equal("Опекунова Анна", minor.GetProperty("companionFullName").GetString());

        // The same representative is sent again, yet an adult birth date makes the server drop it.
        var adult = await Ok(await admin.PutAsJsonAsync($"/api/clients/{minor.GetProperty("id").GetInt32()}", NewClient("Малолетов", "2000-05-01", false, rep)));
        Assert.Equal(JsonValueKind.Null, adult.GetProperty("legalRepresentative").ValueKind);
    }

    /// <summary>
    /// Excel import with duplicate detection.
    /// </summary>
    [Fact]
    public async Task Patients_are_imported_from_xlsx_skipping_duplicates_and_nameless_rows()
    {
        var admin = await api.AdminAsync();
        // This patient matches the first sheet row by name and birth date, so that row counts as a
        // duplicate.
        await ClientAsync(admin, "Импортов", "1975-03-04");
        var ms = new MemoryStream();
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Клиенты");
            // The header row is not counted. Of the data rows, the existing patient and the row
            // with no surname are skipped, and "ж" must map to female.
            string[][] rows = [["Фамилия", "Имя", "Дата рождения", "Пол"], ["Импортов", "Иван", "1975-03-04", "м"],
                ["Импортова", "Анна", "1977-07-08", "ж"], ["", "Безфамильный", "", ""]];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++) ws.Cell(r + 1, c + 1).Value = rows[r][c];
            ws.Cell(5, 1).GetRichText().AddText("Импорт").SetBold().AddText("ин"); // форматированная фамилия и дата-ячейка
            ws.Cell(5, 2).Value = "Олег";
            // A real date cell instead of text, so the import must handle both cell types.
            ws.Cell(5, 3).Value = new DateTime(1990, 2, 3);
            wb.SaveAs(ms);
        }

        // Four data rows give 2 imported and 2 skipped.
        var result = await Ok(await admin.PostAsync("/api/clients/import-excel", Form(ms.ToArray(), "clients.xlsx")));
        Assert.Equal((4, 2, 2), (result.GetProperty("total").GetInt32(), result.GetProperty("imported").GetInt32(), result.GetProperty("skipped").GetInt32()));
        var anna = (await Ok(await admin.GetAsync("/api/clients?q=Импортова"))).EnumerateArray().Single();
        Assert.Equal(("female", "1977-07-08"), (anna.GetProperty("gender").GetString(), anna.GetProperty("birthDate").GetString()![..10]));
        Assert.Equal("1990-02-03", (await Ok(await admin.GetAsync("/api/clients?q=Импортин"))).EnumerateArray().Single().GetProperty("birthDate").GetString()![..10]);
        // Importing the same file again imports nothing, because every named row now exists.
        Assert.Equal(0, (await Ok(await admin.PostAsync("/api/clients/import-excel", Form(ms.ToArray(), "clients.xlsx")))).GetProperty("imported").GetInt32());
        // Bytes that are not a workbook must give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/clients/import-excel", Form("не xlsx"u8.ToArray(), "x.xlsx"))).StatusCode);
    }

    /// <summary>
    /// Scanned documents: upload, list, download and delete.
    /// </summary>
    [Fact]
    public async Task Scanned_documents_of_a_patient_upload_list_download_delete()
    {
        var admin = await api.AdminAsync();
        var client = await ClientAsync(admin, "Сканов");
        // Only a PDF header followed by text, not a full PDF, and it is accepted.
        var pdf = "%PDF-1.4 паспорт"u8.ToArray();
        // With only `clientId` given, the category defaults to "other" and the subject to
        // "client".
        var doc = await Ok(await admin.PostAsync("/api/clientdocuments", Form(pdf, "passport.pdf", ("clientId", $"{client}"))));
        Assert.Equal(("other", "client"), (doc.GetProperty("category").GetString(), doc.GetProperty("subject").GetString()));
        // An executable file name is rejected even with valid fields.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/clientdocuments", Form(pdf, "run.exe", ("clientId", $"{client}"), ("category", "passport"), ("subject", "client")))).StatusCode);
        // An id that no test creates gives 404 for the patient.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/clientdocuments", Form(pdf, "p.pdf", ("clientId", "999999"), ("category", "passport"), ("subject", "client")))).StatusCode);

        var id = (await Ok(await admin.GetAsync($"/api/clientdocuments?clientId={client}"))).EnumerateArray().Single().GetProperty("id").GetInt32();
        // The download must return the uploaded bytes unchanged.
        Assert.Equal(pdf, await admin.GetByteArrayAsync($"/api/clientdocuments/{id}/download"));
        await Ok(await admin.DeleteAsync($"/api/clientdocuments/{id}"));
        Assert.Empty((await Ok(await admin.GetAsync($"/api/clientdocuments?clientId={client}"))).EnumerateArray());
    }

    /// <summary>
    /// Template CRUD and DOCX upload.
    /// </summary>
    [Fact]
    public async Task Templates_create_list_update_delete_and_take_a_docx()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Шаблонное", "ШБ");
        var contract = await TemplateAsync(admin, d.Dep);
        var act = await TemplateAsync(admin, d.Dep, "<p>Акт {{Договор.Номер}}</p>", "act");
        // Whitespace-only HTML is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/templates", new { name = "Пустой", departmentId = d.Dep, htmlContent = " " })).StatusCode);
        // The `kind` filter must exclude the contract template of the same department.
        var acts = (await Ok(await admin.GetAsync($"/api/templates?departmentId={d.Dep}&kind=act"))).EnumerateArray().ToList();
        Assert.Equal(act, acts.Single().GetProperty("id").GetInt32());

        // The update sends empty HTML and no kind; the response shows both kept from before.
        var updated = await Ok(await admin.PutAsJsonAsync($"/api/templates/{act}", new { name = "Акт новый", departmentId = d.Dep, htmlContent = "" }));
        Assert.Equal(("Акт новый", "<p>Акт {{Договор.Номер}}</p>", "act"),
            (updated.GetProperty("name").GetString(), updated.GetProperty("htmlContent").GetString(), updated.GetProperty("kind").GetString()));

        // A `.doc` name is rejected although the bytes are a valid DOCX.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/templates/{contract}/docx", Form(Docx("x"), "t.doc"))).StatusCode);
        await Ok(await admin.PostAsync($"/api/templates/{contract}/docx", Form(Docx("Договор {{Договор.Номер}}"), "t.docx")));
        var list = (await Ok(await admin.GetAsync($"/api/templates?departmentId={d.Dep}"))).EnumerateArray().ToList();
        Assert.True(list.Single(t => t.GetProperty("id").GetInt32() == contract).GetProperty("hasDocx").GetBoolean());

        // A department-bound admin user, used to check that a template update without
        // `departmentId` fails for that user.
        await Ok(await admin.PostAsJsonAsync("/api/users", new { username = "tpl_admin", password = "secret1", role = "admin", fullName = "Админ", position = "Админ", departmentId = d.Dep, phone = "+7 999 600-00-02" }));
        var depAdmin = await api.LoginAsync("tpl_admin", "secret1");
        Assert.Equal(HttpStatusCode.BadRequest, (await depAdmin.PutAsJsonAsync($"/api/templates/{act}", new { name = "Акт общий", htmlContent = "" })).StatusCode);
        // After the act is deleted, only the contract template remains in the department.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/templates/{act}")).StatusCode);
        Assert.Single((await Ok(await admin.GetAsync($"/api/templates?departmentId={d.Dep}"))).EnumerateArray());
    }

    /// <summary>
    /// Contract lifecycle from an HTML template.
    /// </summary>
    [Fact]
    public async Task Contract_from_an_html_template_preview_create_get_list_docx_pdf_status_delete()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Договорное", "ДГ");
        var client = await ClientAsync(admin, "Договоров");
        var tpl = await TemplateAsync(admin, d.Dep);

        var preview = await Ok(await admin.PostAsJsonAsync("/api/contracts/preview-html", ContractBody(client, d, tpl, "15")));
        // The preview shows the number with the department code appended, the date as
        // day.month.year, and the patient's full name in place of placeholders.
        Assert.Contains("Договор № 15-ДГ</h1><p>от 01.07.2026</p><p>Пациент: Договоров Иван Иванович", preview.GetProperty("htmlContent").GetString());
        var created = await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, tpl, "15")));
        var id = created.GetProperty("id").GetInt32();
        Assert.Equal(("15-ДГ", "draft"), (created.GetProperty("contractNumber").GetString(), created.GetProperty("status").GetString()));
        Assert.Contains("Договоров Иван Иванович", (await Ok(await admin.GetAsync($"/api/contracts/{id}"))).GetProperty("htmlContent").GetString());
        // The search needs the full suffixed number.
        Assert.Equal(1, (await Ok(await admin.GetAsync("/api/contracts?q=15-ДГ"))).GetProperty("total").GetInt32());
        Assert.Single((await Ok(await admin.GetAsync($"/api/contracts/client/{client}"))).EnumerateArray());
        var client1 = (await Ok(await admin.GetAsync("/api/clients?q=Договоров"))).EnumerateArray().Single();
        // The patient list carries a contract count and the status of that contract.
        Assert.Equal((1, "draft"), (client1.GetProperty("contractsCount").GetInt32(), client1.GetProperty("contractStatus").GetString()));

        var docx = await admin.GetByteArrayAsync($"/api/contracts/{id}/docx");
        Assert.Contains("Договоров Иван Иванович", DocxText(docx));
        // The nested list is flattened into plain paragraphs at the end of the document.
        Assert.EndsWith("Пункт\nПодпункт", DocxText(docx));
        Assert.Contains("Договоров Иван Иванович", PdfText(await admin.GetByteArrayAsync($"/api/contracts/{id}/pdf")));
        var other = await DepartmentAsync(admin, "Смежное", "СМЖ");
        // An admin of a different department is forbidden on each of the seven calls below.
        await Ok(await admin.PostAsJsonAsync("/api/users", new { username = "contract_stranger", password = "secret1", role = "admin", fullName = "Админ", position = "Админ", departmentId = other.Dep, phone = "+7 999 600-00-03" }));
        var stranger = await api.LoginAsync("contract_stranger", "secret1");
        Func<Task<HttpResponseMessage>>[] foreign = [() => stranger.GetAsync($"/api/contracts/{id}/docx"), () => stranger.GetAsync($"/api/contracts/{id}/pdf"),
            () => stranger.PatchAsJsonAsync($"/api/contracts/{id}/status", new { status = "signed" }), () => stranger.PostAsync($"/api/contracts/{id}/regenerate-docx", null),
            () => stranger.PutAsJsonAsync($"/api/contracts/{id}/registry-extras", new { referredBy = "МСЭ" }),
            () => stranger.PutAsJsonAsync($"/api/contracts/{id}/mobile-services", new { rehabType = "", mobilityRestrictionDegree = "", movesUsing = "", clinicAttachment = "", servicesLast2Years = "" }),
            () => stranger.DeleteAsync($"/api/contracts/{id}")];
        foreach (var call in foreign)
            Assert.Equal(HttpStatusCode.Forbidden, (await call()).StatusCode);
        using (var doc = WordprocessingDocument.Open(new MemoryStream(docx), false))
        {
            var body = doc.MainDocumentPart!.Document!.Body!;
            // -18pt text-indent becomes a 360-twip hanging indent (18pt × 20).
            Assert.Equal("360", body.Descendants<Indentation>().Single().Hanging?.Value); // text-indent:-18pt — висячая строка
            var note = body.Descendants<Run>().Single(r => r.InnerText == "Примечание").RunProperties!;
            Assert.Equal(("36", false), (note.FontSize?.Val?.Value, note.Highlight?.Val?.Value == HighlightColorValues.Yellow));
            Assert.NotNull(body.Elements<Paragraph>().Single(p => p.InnerText == "Итого: без НДС").Descendants<Bold>().SingleOrDefault());
        }

        // "archived" is not an accepted status value.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PatchAsJsonAsync($"/api/contracts/{id}/status", new { status = "archived" })).StatusCode);
        await Ok(await admin.PatchAsJsonAsync($"/api/contracts/{id}/status", new { status = "signed" }));
        Assert.Equal("signed", (await Ok(await admin.GetAsync($"/api/contracts/{id}"))).GetProperty("status").GetString());
        await Ok(await admin.DeleteAsync($"/api/contracts/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/contracts/{id}")).StatusCode);
    }

    /// <summary>
    /// Contract number and signer rules.
    /// </summary>
    [Fact]
    public async Task Contract_rules_number_once_suffixed_signer_of_the_department_number_required()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Правильное", "ПР");
        var other = await DepartmentAsync(admin, "Чужое", "ЧЖ");
        var client = await ClientAsync(admin, "Правилов");
        var tpl = await TemplateAsync(admin, d.Dep);

        // Surrounding spaces are trimmed, and a number that already ends in the department code is
        // not suffixed a second time.
        var created = await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, tpl, " 7-ПР ")));
        Assert.Equal("7-ПР", created.GetProperty("contractNumber").GetString());
        // The signer of another department is rejected for this department.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, (d.Dep, other.Signer, d.Name), tpl, "8"))).StatusCode);
        // A blank number is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, tpl, " "))).StatusCode);
    }

    /// <summary>
    /// Contract from an uploaded DOCX template.
    /// </summary>
    [Fact]
    public async Task Contract_from_a_docx_template_preview_pdf_download_regenerate()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Вордовое", "ВД");
        var client = await ClientAsync(admin, "Вордов");
        var tpl = await TemplateAsync(admin, d.Dep);

        // Before any DOCX is uploaded, preview-docx answers with a message asking for the file.
        var noDocx = await admin.PostAsJsonAsync("/api/contracts/preview-docx", ContractBody(client, d, tpl, "21"));
        Assert.Contains("Загрузите файл в разделе Шаблоны", await noDocx.Content.ReadAsStringAsync());
        var ms = new MemoryStream();
        // The patient placeholder sits in its own bold run with a preserved leading space, after a
        // run holding only a tab. The output must keep that run split.
        using (var word = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Договор № {{Договор.Номер}} от {{Договор.Дата}}"))),
                new Paragraph(new Run(new Text("Пациент:")), new Run(new TabChar()), new Run(new RunProperties(new Bold()), new Text(" {{Пациент.ФИО}}") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }))));
        await Ok(await admin.PostAsync($"/api/templates/{tpl}/docx", Form(ms.ToArray(), "t.docx")));

        // The preview returns a token for fetching the rendered files.
        var token = (await Ok(await admin.PostAsJsonAsync("/api/contracts/preview-docx", ContractBody(client, d, tpl, "21")))).GetProperty("token").GetString();
        // A fresh unauthenticated client fetches the PDF, so the token alone grants access.
        Assert.Contains("Вордов Иван Иванович", PdfText(await api.CreateClient().GetByteArrayAsync($"/api/contracts/preview-pdf/{token}")));
        // A random token is unknown and gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.CreateClient().GetAsync($"/api/contracts/preview-pdf/{Guid.NewGuid():N}")).StatusCode);
        Assert.Equal("Договор № 21-ВД от 01.07.2026\nПациент: Вордов Иван Иванович",
            DocxText(await admin.GetByteArrayAsync($"/api/contracts/preview-docx/{token}/download?contractNumber=21-ВД")));

        var id = (await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, tpl, "21")))).GetProperty("id").GetInt32();
        Assert.StartsWith("Договор № 21-ВД от 01.07.2026", DocxText(await admin.GetByteArrayAsync($"/api/contracts/{id}/docx")));
        // Exactly one tab, and exactly one bold run holding the substituted name with its leading
        // space.
        using (var doc = WordprocessingDocument.Open(new MemoryStream(await admin.GetByteArrayAsync($"/api/contracts/{id}/docx")), false))
            Assert.Equal((1, " Вордов Иван Иванович"), (doc.MainDocumentPart!.Document!.Body!.Descendants<TabChar>().Count(), // табуляция и полужирное ФИО на месте
                doc.MainDocumentPart.Document.Body.Descendants<Run>().Single(r => r.RunProperties?.Bold != null).InnerText));
        var regenerated = await Ok(await admin.PostAsync($"/api/contracts/{id}/regenerate-docx", null));
        // The regenerated file name starts with "contract_" followed by the suffixed number.
        Assert.StartsWith("contract_21-ВД_", regenerated.GetProperty("fileName").GetString());
        Assert.Contains("Пациент: Вордов Иван Иванович", DocxText(await admin.GetByteArrayAsync($"/api/contracts/{id}/docx")));

        // Replacing the DOCX with the layout document checks how the PDF is laid out for a real
        // contract preview.
        await Ok(await admin.PostAsync($"/api/templates/{tpl}/docx", Form(LayoutDocx(), "t.docx")));
        token = (await Ok(await admin.PostAsJsonAsync("/api/contracts/preview-docx", ContractBody(client, d, tpl, "22")))).GetProperty("token").GetString();
        AssertLayout(await api.CreateClient().GetByteArrayAsync($"/api/contracts/preview-pdf/{token}"));
    }

    /// <summary>
    /// Registry extras, mobile services and how a close date affects status.
    /// </summary>
    [Fact]
    public async Task Registry_shows_extras_and_mobile_services_a_close_date_terminates_the_contract()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Реестровое", "РС");
        var client = await ClientAsync(admin, "Реестров");
        var id = (await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, await TemplateAsync(admin, d.Dep), "31")))).GetProperty("id").GetInt32();
        await Ok(await admin.PatchAsJsonAsync($"/api/contracts/{id}/status", new { status = "signed" }));

        var extras = new { referredBy = "МСЭ", icdCode = "G80", snils = "111-222-333 44", closingMonth = "2026-07", closeDate = "2026-07-30" };
        // Setting a close date on a signed contract turns it "terminated".
        Assert.Equal("terminated", (await Ok(await admin.PutAsJsonAsync($"/api/contracts/{id}/registry-extras", extras))).GetProperty("status").GetString());
        await Ok(await admin.PutAsJsonAsync($"/api/contracts/{id}/mobile-services", new
        {
            rehabType = "выездная", mobilityRestrictionDegree = "2", movesUsing = "коляска", clinicAttachment = "ГП 1", servicesLast2Years = "нет",
            therapeuticMassage = 5, computerLiteracy = 2,
        }));

        // The department registry holds only this contract, since the department is new.
        var row = (await Ok(await admin.GetAsync($"/api/contracts/registry/{d.Dep}"))).EnumerateArray().Single();
        Assert.Equal(("31-РС", "РС", "terminated", "111-222-333 44", "G80", "2026-07-30"),
            (row.GetProperty("contractNumber").GetString(), row.GetProperty("departmentCode").GetString(), row.GetProperty("status").GetString(),
             row.GetProperty("snils").GetString(), row.GetProperty("icdCode").GetString(), row.GetProperty("closeDate").GetString()![..10]));
        Assert.Equal(5, row.GetProperty("mobile").GetProperty("therapeuticMassage").GetInt32());
        Assert.Contains((await Ok(await admin.GetAsync("/api/contracts/registry"))).EnumerateArray(), r => r.GetProperty("contractId").GetInt32() == id);

        // `with` on the anonymous object copies the extras and clears only the close date, which
        // returns the contract to "signed".
        var reopened = await Ok(await admin.PutAsJsonAsync($"/api/contracts/{id}/registry-extras", extras with { closeDate = (string)null! }));
        Assert.Equal("signed", reopened.GetProperty("status").GetString());
    }

    /// <summary>
    /// Legal document generation chooses the template variant by patient age.
    /// </summary>
    [Fact]
    public async Task Legal_documents_are_generated_from_the_uploaded_template_of_the_patients_age()
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, "Юридическое", "ЮР");
        var client = await ClientAsync(admin, "Согласиев");
        var child = (await Ok(await admin.PostAsJsonAsync("/api/clients", NewClient("Согласиева", "2020-01-01", false,
            new { lastName = "Согласиева", firstName = "Мать", phone = "+79005550001" })))).GetProperty("id").GetInt32();
        // An unknown document type in the route is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/legal-docs/templates/ids9/adult", Form(Docx("x"), "t.docx"))).StatusCode);
        await Ok(await admin.PostAsync("/api/legal-docs/templates/ids2/adult", Form(Docx("ИДС-2: {{Пациент.ФИО}}, договор {{Договор.Номер}}"), "ids2.docx")));
        Assert.Contains((await Ok(await admin.GetAsync("/api/legal-docs/templates"))).EnumerateArray(),
            t => t.GetProperty("docType").GetString() == "ids2" && t.GetProperty("variant").GetString() == "adult" && t.GetProperty("exists").GetBoolean());

        var generate = new { clientId = client, docType = "ids2", departmentId = d.Dep, signerId = d.Signer, contractNumber = "5-ЮР" };
        var doc = await Ok(await admin.PostAsJsonAsync("/api/legal-docs/generate", generate));
        // The file name is built from the document's display name and the patient's surname.
        Assert.Equal(("adult", "ИДС-2_Согласиев.docx"), (doc.GetProperty("variant").GetString(), doc.GetProperty("fileName").GetString()));
        var token = doc.GetProperty("token").GetString();
        var download = await admin.GetAsync($"/api/legal-docs/{token}/download");
        // The download's Content-Disposition name differs from the generated file name.
        Assert.Equal(("ИДС-2: Согласиев Иван Иванович, договор 5-ЮР", "Документ.docx"),
            (DocxText(await download.Content.ReadAsByteArrayAsync()), download.Content.Headers.ContentDisposition?.FileNameStar));
        // The child has no uploaded template variant, so generation fails with a message naming
        // it.
        var forChild = await admin.PostAsJsonAsync("/api/legal-docs/generate", generate with { clientId = child });
        Assert.Contains("(дети) не загружен", await forChild.Content.ReadAsStringAsync());

        // Saving the generated file makes it the patient's only scanned document.
        await Ok(await admin.PostAsJsonAsync($"/api/legal-docs/{token}/save-to-card", new { clientId = client, fileName = "ИДС-2_Согласиев.docx" }));
        var saved = (await Ok(await admin.GetAsync($"/api/clientdocuments?clientId={client}"))).EnumerateArray().Single();
        Assert.Equal("ИДС-2: Согласиев Иван Иванович, договор 5-ЮР", DocxText(await admin.GetByteArrayAsync($"/api/clientdocuments/{saved.GetProperty("id").GetInt32()}/download")));
        // An unknown token gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/legal-docs/not-a-token/download?name=x.docx")).StatusCode);
    }

    /// <summary>
    /// Dashboard figures and expiring contracts.
    /// </summary>
    [Fact]
    public async Task Dashboard_figures_and_expiring_contracts_follow_the_data()
    {
        var admin = await api.AdminAsync();
        // Figures are captured first, because other tests in the collection add data too; later
        // checks compare deltas.
        var before = await Ok(await admin.GetAsync("/api/dashboard/stats"));
        var kpiBefore = (await Ok(await admin.GetAsync("/api/dashboard/trends"))).GetProperty("kpi");
        var d = await DepartmentAsync(admin, "Сводное", "СВ");
        var client = await ClientAsync(admin, "Сводкин");
        var tpl = await TemplateAsync(admin, d.Dep);
        var draft = (await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, tpl, "41")))).GetProperty("id").GetInt32();
        var signed = (await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, tpl, "42")))).GetProperty("id").GetInt32();
        await Ok(await admin.PatchAsJsonAsync($"/api/contracts/{signed}/status", new { status = "signed" }));

        // The new department has two contracts, one still a draft and one signed, and the single
        // signer made by `DepartmentAsync`.
        var dep = await Ok(await admin.GetAsync($"/api/dashboard/stats/{d.Dep}"));
        Assert.Equal((2, 1, 1, 1), (dep.GetProperty("totalContracts").GetInt32(), dep.GetProperty("contractsDraft").GetInt32(),
            dep.GetProperty("contractsSigned").GetInt32(), dep.GetProperty("signers").GetArrayLength()));
        var after = await Ok(await admin.GetAsync("/api/dashboard/stats"));
        // This test added one client, two contracts of which one is signed, one department and one
        // template.
        foreach (var (key, delta) in new[] { ("totalClients", 1), ("totalContracts", 2), ("contractsSigned", 1), ("totalDepartments", 1), ("totalTemplates", 1) })
            Assert.Equal(before.GetProperty(key).GetInt32() + delta, after.GetProperty(key).GetInt32());
        var trends = await Ok(await admin.GetAsync("/api/dashboard/trends"));
        // The bucket at index 6 of the department's seven daily values must hold both contracts
        // created during the test.
        Assert.Equal(2, trends.GetProperty("contractsByDeptLast7Days").GetProperty(d.Name)[6].GetInt32());
        Assert.Equal(kpiBefore.GetProperty("newContractsLastWeek").GetInt32() + 2, trends.GetProperty("kpi").GetProperty("newContractsLastWeek").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/dashboard/stats/999999")).StatusCode);

        // Закрытые маршрутные листы: лист закрывается после закрытия договора в учёте (дата закрытия → terminated);
        // у второго договора дата закрытия снимается, он снова "signed" и попадает в список
        foreach (var contract in new[] { draft, signed })
        {
            // A route sheet per contract with `departmentId` 0.
            var sheet = (await Ok(await admin.PostAsJsonAsync("/api/routesheets", new { contractId = contract, departmentId = 0 }))).GetProperty("id").GetInt32();
            await Ok(await admin.PutAsJsonAsync($"/api/contracts/{contract}/registry-extras", new { closeDate = "2026-07-30" }));
            await Ok(await admin.PostAsync($"/api/routesheets/{sheet}/close", null));
        }
        // Clearing the close date returns the second contract to "signed".
        await Ok(await admin.PutAsJsonAsync($"/api/contracts/{signed}/registry-extras", new { closeDate = (string?)null }));
        // Filtering by the new department's name isolates this test's contracts from those of
        // other tests.
        var expiring = (await Ok(await admin.GetAsync("/api/notifications/expiring?daysAhead=7"))).GetProperty("contracts").EnumerateArray()
            .Where(c => c.GetProperty("departmentName").GetString() == d.Name).ToList();
        Assert.Equal((signed, 0), (expiring.Single().GetProperty("contractId").GetInt32(), expiring.Single().GetProperty("daysUntilExpiry").GetInt32()));
    }
}
