/*
 * Integration tests that drive contracts, acts, client files, consents and document templates
 * through the HTTP API, each as a user created with a given role. The three internal static
 * helpers build the fixtures: a client, a department looked up by its number prefix, and a
 * contract signed by that department's first signer. The reports tests also call them. Each test
 * chains its requests so later calls depend on ids and counters produced by earlier ones.
 * Generated PDFs and Word files are read back as text and checked for client names, service lines,
 * totals and headings. Several tests also check that a role lacking a right gets 403.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixdezo.Api.Selletor.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;
using static Ixdezo.Api.Tests.SelletorTests;
using static Ixdezo.Api.Tests.ContractsTests;

namespace Ixdezo.Api.Tests;

/// <summary>
/// Every class in this collection shares one ApiFactory instance, and xUnit runs them one after
/// another. Data, permissions and template edits made here therefore persist into later tests
/// unless a test undoes them.
/// </summary>
[Collection("api")]
public class SelletorContractsTests(ApiFactory api)
{
    /// <summary>
    /// Creates a client with fixed first name, patronymic and passport, and returns its id. The
    /// guardian's relation is sent only when a guardian name is given, so passing null creates an
    /// adult without any guardian fields.
    /// </summary>
    internal static async Task<Guid> ClientAsync(HttpClient sys, string lastName, string? guardian = null) =>
        (await Ok(await sys.PostAsJsonAsync("/api/selletor/clients", new { lastName, firstName = "Иван", middleName = "Петрович", passportSeries = "4501", passportNumber = "123456",
            guardianFullName = guardian, guardianRelation = guardian == null ? null : "мать" }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Picks a department by its number prefix from the full list. First throws if no department
    /// has that prefix, so the prefix must already exist in the database.
    /// </summary>
    internal static async Task<Guid> DepartmentAsync(HttpClient sys, string prefix) =>
        (await Ok(await sys.GetAsync("/api/selletor/departments"))).EnumerateArray().First(d => d.GetProperty("numberPrefix").GetString() == prefix).GetProperty("id").GetGuid();

    /// <summary>
    /// Creates a contract with two service lines and returns its id. The total is 10 × 1500 + 5 ×
    /// 800 = 19000, over 15 procedures, and the tests below assert both numbers.
    /// </summary>
    internal static async Task<Guid> ContractAsync(HttpClient sys, Guid client, Guid dept, int type = 1)
    {
        // Uses the first signer listed for the department. Indexing throws if the department has
        // none, so callers must add a signer first.
        var signer = (await Ok(await sys.GetAsync($"/api/selletor/departments/{dept}/signers")))[0].GetProperty("id").GetGuid();
        var items = new[] { new { serviceName = "Массаж спины", quantity = 10, unitPrice = 1500 }, new { serviceName = "ЛФК групповая", quantity = 5, unitPrice = 800 } };
        return (await Ok(await sys.PostAsJsonAsync("/api/selletor/contracts", new { clientId = client, contractTypeId = type, departmentId = dept, signerId = signer, items })))
            .GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Walks one contract through its whole life: numbering, creation, listing, update, workflow
    /// dates, cancel and delete. It then reads the audit log straight from the database.
    /// </summary>
    [Fact]
    public async Task Contracts_numbered_created_listed_updated_workflow_set_cancelled_and_deleted()
    {
        var (sys, _) = await UserAsync(api, "selc_contracts", SysAdmin);
        var (acc, _) = await UserAsync(api, "selc_contracts_acc", Accountant);
        // Creates a fresh department with its own prefix, so the number counter starts from 0001
        // whatever other tests have done.
        var dep = (await Ok(await sys.PostAsJsonAsync("/api/selletor/departments", new { name = "Отд. договоров", numberPrefix = "ДГ" }))).GetProperty("id").GetGuid();
        await Ok(await sys.PostAsJsonAsync("/api/selletor/signers", new { departmentId = dep, fullName = "Договоров Д.Д.", position = "Заведующий" }));
        var client = await ClientAsync(sys, "Договорная");

        // next-number only previews the next number. It returns 0001 here and, after one contract
        // exists, 0002.
        Assert.Equal("ДГ-0001", (await Ok(await sys.GetAsync($"/api/selletor/contracts/next-number/{dep}"))).GetProperty("number").GetString());
        var id = await ContractAsync(sys, client, dep);
        Assert.Equal("ДГ-0002", (await Ok(await sys.GetAsync($"/api/selletor/contracts/next-number/{dep}"))).GetProperty("number").GetString());
        // An accountant may not create contracts. The body is deliberately incomplete, so the 403
        // has to come before any validation.
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.PostAsJsonAsync("/api/selletor/contracts", new { clientId = client })).StatusCode);

        // The status=0 filter plus Assert.Single checks that the new contract is listed with
        // status 0 and that it is the client's only one.
        var listed = Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/contracts?clientId={client}&status=0"))).EnumerateArray());
        Assert.Equal(19000m, listed.GetProperty("totalAmount").GetDecimal());
        Assert.Equal("ДГ-0001", listed.GetProperty("contractNumber").GetString());
        // A new contract has no scan date in its workflow block yet.
        Assert.Equal(JsonValueKind.Null, listed.GetProperty("workflow").GetProperty("scannedAt").ValueKind);
        Assert.Equal(2, (await Ok(await sys.GetAsync($"/api/selletor/contracts/{id}"))).GetProperty("items").GetArrayLength());

        // This PUT sends no contractNumber, and the result shows the number is kept.
        var updated = await Ok(await sys.PutAsJsonAsync($"/api/selletor/contracts/{id}", new { notes = "Новое примечание", status = 1 }));
        Assert.Equal((1, "Новое примечание", "ДГ-0001"), (updated.GetProperty("status").GetInt32(), updated.GetProperty("notes").GetString(), updated.GetProperty("contractNumber").GetString()));
        // The contract has moved to status 1, so the status=0 filter no longer finds it.
        Assert.Empty((await Ok(await sys.GetAsync($"/api/selletor/contracts?clientId={client}&status=0"))).EnumerateArray());

        // Этапы: скан отмечается, остальные даты не трогаются; право edit_contracts
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.PutAsJsonAsync($"/api/selletor/contracts/{id}/workflow", new { scannedAt = "2026-07-03T10:00:00Z" })).StatusCode);
        // Setting printedAt and scannedAt leaves signedAt null, so a workflow PUT touches only the
        // dates it is given.
        var wf = await Ok(await sys.PutAsJsonAsync($"/api/selletor/contracts/{id}/workflow", new { printedAt = "2026-07-01T09:00:00Z", scannedAt = "2026-07-03T10:00:00Z" }));
        Assert.Equal(JsonValueKind.Null, wf.GetProperty("signedAt").ValueKind);
        var wfListed = (await Ok(await sys.GetAsync($"/api/selletor/contracts?clientId={client}")))[0].GetProperty("workflow");
        // ToUniversalTime normalises the DateTime kind that GetDateTime derives from the
        // serialised offset. Only then can it be compared with a UTC value.
        Assert.Equal(new DateTime(2026, 7, 3, 10, 0, 0, DateTimeKind.Utc), wfListed.GetProperty("scannedAt").GetDateTime().ToUniversalTime());

        await Ok(await sys.PostAsJsonAsync($"/api/selletor/contracts/{id}/cancel", new { reason = "Отказ клиента" }));
        // A contract that is already cancelled cannot be cancelled again.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync($"/api/selletor/contracts/{id}/cancel", new { reason = "Ещё раз" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/contracts/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await sys.GetAsync($"/api/selletor/contracts/{id}")).StatusCode);
        // After deletion, both reading the contract and updating its workflow report 404.
        Assert.Equal(HttpStatusCode.NotFound, (await sys.PutAsJsonAsync($"/api/selletor/contracts/{id}/workflow", new { signedAt = "2026-07-02" })).StatusCode);

        // Reads the audit rows through a DI scope, because the DbContext is scoped. The list must
        // hold exactly these five actions in this order. The refused accountant calls and the
        // second, failed cancel therefore must leave no entries.
        using var scope = api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SelletorDbContext>();
        Assert.Equal(["Create", "Update", "UpdateWorkflow", "Cancel", "Delete"],
            await db.AuditLogs.Where(a => a.EntityType == "Contract" && a.EntityId == id.ToString()).OrderBy(a => a.CreatedAt).Select(a => a.Action).ToListAsync());
    }

    /// <summary>
    /// Checks the combined document package: contract, act and medical card merged into one PDF or
    /// packed into a ZIP, with the scope parameter limiting the contents.
    /// </summary>
    [Fact]
    public async Task Document_package_holds_contract_act_and_medcard_as_merged_pdf_and_zip_by_scope()
    {
        var (sys, _) = await UserAsync(api, "selc_package", SysAdmin);
        var client = await ClientAsync(sys, "Пакетова");
        // Uses an existing department found by its prefix. The contract number is therefore
        // matched by pattern, not by an exact value.
        var id = await ContractAsync(sys, client, await DepartmentAsync(sys, "ВР"));
        await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{id}", null));
        await Ok(await sys.PostAsync($"/api/selletor/contracts/{id}/generate-documents", null));
        // Generating the documents also fills the contract's printedAt workflow date.
        Assert.NotEqual(JsonValueKind.Null, (await Ok(await sys.GetAsync($"/api/selletor/contracts?clientId={client}")))[0].GetProperty("workflow").GetProperty("printedAt").ValueKind);

        var pdf = PdfText(await sys.GetByteArrayAsync($"/api/selletor/contracts/{id}/download-package?format=pdf"));
        // 19000.00 is the contract total from ContractAsync. The act is the first for this client,
        // so its number ends in 0001.
        foreach (var text in new[] { "Пакетова Иван Петрович", "Массаж спины", "ЛФК групповая", "19000.00", "Медицинская карта пациента", "Акт № ACT-0001" })
            Assert.Contains(text, pdf);
        Assert.Matches(@"Договор № ВР-\d{4}", pdf);
        Assert.DoesNotContain("ОТМЕТКА", pdf); // маркеры отметок ЭП скрыты

        // With scope=contract the PDF leaves out the act. With scope=act it leaves out the medical
        // card.
        Assert.DoesNotContain("Акт №", PdfText(await sys.GetByteArrayAsync($"/api/selletor/contracts/{id}/download-package?format=pdf&scope=contract")));
        Assert.DoesNotContain("Медицинская карта", PdfText(await sys.GetByteArrayAsync($"/api/selletor/contracts/{id}/download-package?format=pdf&scope=act")));

        var zip = await sys.GetAsync($"/api/selletor/contracts/{id}/download-package?format=zip");
        // FileNameStar is the RFC 5987 encoded name in Content-Disposition. It carries the
        // non-ASCII client name and the contract number.
        Assert.StartsWith("Пакетова_Пакет_ВР-", zip.Content.Headers.ContentDisposition!.FileNameStar);
        using var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync());
        // Each archive entry name starts with its document kind before the first underscore.
        // Sorting makes the check independent of entry order.
        Assert.Equal(["act", "contract", "medcard"], archive.Entries.Select(e => e.Name.Split('_')[0]).Order());

        // Второй акт по договору — документы по последнему; номер с косой чертой — часть имени файла
        await Ok(await sys.PostAsJsonAsync("/api/selletor/acts", new { clientId = client, contractId = id, items = Array.Empty<object>() }));
        // The new contract number contains a slash. The act file name below shows it as an
        // underscore.
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/contracts/{id}", new { contractNumber = "ВР-12/2026" }));
        await Ok(await sys.PostAsync($"/api/selletor/contracts/{id}/generate-documents", null));
        await Ok(await sys.PostAsync($"/api/selletor/documents/medcard/{client}/generate", null));
        // Only one act-generated document remains after regeneration, and it belongs to the latest
        // act. Its Word text carries the second act's number.
        var actDoc = Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/documents?clientId={client}&category=act-generated"))).EnumerateArray());
        Assert.StartsWith("act_ВР-12_2026_", actDoc.GetProperty("fileName").GetString());
        Assert.Contains("ACT-0002", DocxText(await sys.GetByteArrayAsync($"/api/selletor/documents/{actDoc.GetProperty("id")}/download")));
    }

    /// <summary>
    /// Checks that each department kind and contract type pick their own template. Each case is
    /// told apart by a distinctive phrase in the contract heading.
    /// </summary>
    [Fact]
    public async Task Each_department_kind_and_the_social_type_render_from_their_own_templates()
    {
        var (sys, _) = await UserAsync(api, "selc_kinds", SysAdmin);
        // Passing a guardian makes this a child client, which the child contract types below need.
        var child = await ClientAsync(sys, "Видова", "Видова Мать Ивановна");
        // тип 2 — платный детский, 3 — мобильная служба, 5 — социальный детский
        foreach (var (prefix, type, heading) in new[] { ("ДР", 5, "платных социальных услуг (дети)"), ("МС", 2, "медицинских услуг (мобильная служба, дети)"), ("МС", 3, "(мобильная служба, взрослые)") })
        {
            // The same client gets one contract per case. Only the department and type change
            // between rounds.
            var id = await ContractAsync(sys, child, await DepartmentAsync(sys, prefix), type);
            Assert.Contains(heading, PdfText(await sys.GetByteArrayAsync($"/api/selletor/contracts/{id}/download-package?format=pdf&scope=contract")));
        }
    }

    /// <summary>
    /// Checks acts: creation from a contract, closing rules, corrections with refunds, manual acts,
    /// actual quantities, deletion and number assignment.
    /// </summary>
    [Fact]
    public async Task Acts_from_contract_by_hand_actual_quantities_closed_only_after_signing_deleted_and_corrected_with_refund()
    {
        var (sys, _) = await UserAsync(api, "selc_acts", SysAdmin);
        var (deputy, _) = await UserAsync(api, "selc_acts_dep", DeputyDirector);
        var client = await ClientAsync(sys, "Актова");
        var contract = await ContractAsync(sys, client, await DepartmentAsync(sys, "ВР"));

        // Creating an act from the contract copies its two lines, giving a total of 19000 and the
        // client's first act number.
        var from = await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{contract}", null));
        Assert.True(from.GetProperty("created").GetBoolean());
        var act = from.GetProperty("act");
        Assert.Equal((19000m, "ACT-0001"), (act.GetProperty("totalAmount").GetDecimal(), act.GetProperty("actNumber").GetString()));
        // A second request for the same contract returns created=false instead of making another
        // act.
        Assert.False((await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{contract}", null))).GetProperty("created").GetBoolean());
        var actId = act.GetProperty("id").GetGuid();

        // Закрытие — только после подписания договора
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PutAsync($"/api/selletor/acts/{actId}/close", null)).StatusCode);
        // update-fact with a closing date also closes the act, so it is refused too while the
        // contract is unsigned.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PutAsJsonAsync($"/api/selletor/acts/{actId}/update-fact", new { closingDate = "2026-08-01" })).StatusCode);
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/contracts/{contract}/workflow", new { signedAt = "2026-07-02T10:00:00Z" }));
        // Even with create_acts granted, the deputy is still refused on update-fact, because it
        // also needs the close right. The grant is withdrawn at once because the role settings are
        // shared with later tests.
        await Ok(await SetPermissionAsync(sys, "DeputyDirector", "create_acts", true)); // update-fact закрывает акт — нужно и право закрытия
        Assert.Equal(HttpStatusCode.Forbidden, (await deputy.PutAsJsonAsync($"/api/selletor/acts/{actId}/update-fact", new { closingDate = "2026-08-01" })).StatusCode);
        await Ok(await SetPermissionAsync(sys, "DeputyDirector", "create_acts", false));
        // Once the contract is signed, closing succeeds and the act reaches status 2.
        Assert.Equal(2, (await Ok(await sys.PutAsync($"/api/selletor/acts/{actId}/close", null))).GetProperty("status").GetInt32());

        // Корректировка: фактическое количество не больше оплаченного, каждая строка акта обязательна
        var items = act.GetProperty("items").EnumerateArray().ToList();
        // Builds one correction line from an act line with a given actual quantity. unitPrice is
        // sent as 0, and the refund below still uses the act's 1500.
        object Line(JsonElement item, int actual) => new { actItemId = item.GetProperty("id").GetGuid(), serviceName = item.GetProperty("serviceName").GetString(), actualQuantity = actual, unitPrice = 0 };
        // An actual quantity of 11 exceeds the 10 paid massages, so the request is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync($"/api/selletor/acts/{actId}/corrections", new { closingDate = "2026-09-01", items = new[] { Line(items[0], 11), Line(items[1], 5) } })).StatusCode);
        // Only one of the act's two lines is sent, so the request is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync($"/api/selletor/acts/{actId}/corrections", new { closingDate = "2026-09-01", items = new[] { Line(items[0], 7) } })).StatusCode);
        var massage = items.Single(i => i.GetProperty("serviceName").GetString() == "Массаж спины");
        var lfk = items.Single(i => i.GetProperty("serviceName").GetString() == "ЛФК групповая");
        // Massage drops from 10 to 7 and LFK stays at 5. The refund is 3 × 1500 = 4500, and the
        // corrected total is 19000 − 4500 = 14500. The correction number is the act number with a
        // K01 suffix.
        var correction = await Ok(await sys.PostAsJsonAsync($"/api/selletor/acts/{actId}/corrections", new { closingDate = "2026-09-01", items = new[] { Line(massage, 7), Line(lfk, 5) } }));
        Assert.Equal((4500m, 14500m, "ACT-0001-K01"), (correction.GetProperty("refundAmount").GetDecimal(), correction.GetProperty("correctedTotalAmount").GetDecimal(), correction.GetProperty("correctionNumber").GetString()));
        // The stored correction records the returned quantity per line: 10 − 7 = 3 for the
        // massage.
        Assert.Equal(3, Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/acts/{actId}/corrections"))).EnumerateArray()).GetProperty("items").EnumerateArray()
            .First(i => i.GetProperty("serviceName").GetString() == "Массаж спины").GetProperty("returnQuantity").GetInt32());
        // A second correction of the same act is refused, even with quantities that stay within
        // the paid ones.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync($"/api/selletor/acts/{actId}/corrections", new { closingDate = "2026-09-01", items = new[] { Line(massage, 6), Line(lfk, 5) } })).StatusCode);
        // The act in the package PDF shows the corrected total, not the original 19000.
        Assert.Contains("14500.00", PdfText(await sys.GetByteArrayAsync($"/api/selletor/contracts/{contract}/download-package?format=pdf&scope=act")));

        // Акт вручную и фактические объёмы
        Assert.Equal(HttpStatusCode.Forbidden, (await deputy.PostAsJsonAsync("/api/selletor/acts", new { clientId = client, items = Array.Empty<object>() })).StatusCode);
        // A manual act with one line: 3 × 2000 = 6000. It takes the client's next act number,
        // 0002.
        var hand = await Ok(await sys.PostAsJsonAsync("/api/selletor/acts", new { clientId = client, notes = "вручную", items = new[] { new { serviceName = "Озонотерапия", quantity = 3, unitPrice = 2000 } } }));
        Assert.Equal(("ACT-0002", 6000m), (hand.GetProperty("actNumber").GetString(), hand.GetProperty("totalAmount").GetDecimal()));
        var handId = hand.GetProperty("id").GetGuid();
        // update-fact without items keeps the lines and the total.
        Assert.Equal(6000m, (await Ok(await sys.PutAsJsonAsync($"/api/selletor/acts/{handId}/update-fact", new { closingDate = "2026-08-01" }))).GetProperty("totalAmount").GetDecimal());
        // With items, the lines are replaced: 2 × 2000 = 4000. The act is closed too (status 2).
        // For a manual act this works without any contract signature.
        var fact = await Ok(await sys.PutAsJsonAsync($"/api/selletor/acts/{handId}/update-fact", new { closingDate = "2026-08-01", items = new[] { new { serviceName = "Озонотерапия", quantity = 2, unitPrice = 2000 } } }));
        Assert.Equal((4000m, 2), (fact.GetProperty("totalAmount").GetDecimal(), fact.GetProperty("status").GetInt32()));

        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/acts/{handId}")).StatusCode);
        // After deleting the manual act, only the contract's act is left for the client.
        Assert.Equal([actId], (await Ok(await sys.GetAsync($"/api/selletor/acts?clientId={client}"))).EnumerateArray().Select(a => a.GetProperty("id").GetGuid()));

        // Номер нового акта — после наибольшего, а не по числу актов клиента: прежний удалён
        await Ok(await sys.PostAsJsonAsync("/api/selletor/acts", new { clientId = client, items = Array.Empty<object>() }));
        // The state is now acts 0001 and 0002 (the empty act just created), and act 0001 is
        // deleted. One act remains, yet the next number is 0003, one past the highest existing
        // number. Counting acts would give 0002.
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/acts/{actId}")).StatusCode);
        Assert.Equal("ACT-0003", (await Ok(await sys.PostAsJsonAsync("/api/selletor/acts", new { clientId = client, items = Array.Empty<object>() }))).GetProperty("actNumber").GetString());
    }

    /// <summary>
    /// Checks client file uploads and the medical card, which can be generated only once the client
    /// has a contract.
    /// </summary>
    [Fact]
    public async Task Client_files_upload_list_download_delete_and_the_medical_card_as_pdf_and_docx()
    {
        var (sys, _) = await UserAsync(api, "selc_files", SysAdmin);
        var client = await ClientAsync(sys, "Файлова");
        var scan = "%PDF-1.4 скан"u8.ToArray();
        // A .exe name is rejected even though the bytes start like a PDF, so the check goes by
        // file name.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsync("/api/selletor/documents/upload", Form(scan, "scan.exe", ("clientId", client.ToString())))).StatusCode);
        var form = Form(scan, "scan.pdf", ("clientId", client.ToString()));
        form.First().Headers.ContentType = new("application/pdf"); // тип файла, как его шлёт браузер
        var doc = await Ok(await sys.PostAsync("/api/selletor/documents/upload", form));
        var docId = doc.GetProperty("id").GetGuid();
        // The uploaded PDF is listed under the scan category.
        Assert.Equal(docId, Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/documents?clientId={client}&category=scan"))).EnumerateArray()).GetProperty("id").GetGuid());
        // The download returns exactly the uploaded bytes.
        Assert.Equal(scan, await sys.GetByteArrayAsync($"/api/selletor/documents/{docId}/download"));
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/documents/{docId}")).StatusCode);
        Assert.Empty((await Ok(await sys.GetAsync($"/api/selletor/documents?clientId={client}"))).EnumerateArray());

        // Медкарта — только при договоре
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsync($"/api/selletor/documents/medcard/{client}/generate", null)).StatusCode);
        // Without a contract, generating the medical card fails with 400 and there is no card to
        // fetch (404).
        Assert.Equal(HttpStatusCode.NotFound, (await sys.GetAsync($"/api/selletor/documents/medcard/{client}")).StatusCode);
        var contract = await ContractAsync(sys, client, await DepartmentAsync(sys, "ВР"));
        await Ok(await sys.PostAsync($"/api/selletor/documents/medcard/{client}/generate", null));
        var pdf = PdfText(await sys.GetByteArrayAsync($"/api/selletor/documents/medcard/{client}"));
        Assert.Contains("Файлова Иван Петрович", pdf);
        Assert.Contains("Паспорт, серия 4501", pdf);
        // The same card can be downloaded as Word with format=docx. The sex field there holds 1
        // for this client.
        Assert.Contains("пол (1 — муж., 2 — жен.): 1", DocxText(await sys.GetByteArrayAsync($"/api/selletor/documents/medcard/{client}?format=docx")));
        // Generating the medical card also records one consent of type MEDCARD. The predicate
        // overload of Assert.Single requires exactly one match.
        Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/consents?clientId={client}"))).EnumerateArray(), c => c.GetProperty("consentType").GetString() == "MEDCARD");
    }

    /// <summary>
    /// Checks consent records (create, list, revoke, delete) and the printing of the five consent
    /// forms as PDF and Word.
    /// </summary>
    [Fact]
    public async Task Consents_recorded_listed_revoked_deleted_and_the_five_forms_printed()
    {
        var (sys, _) = await UserAsync(api, "selc_consents", SysAdmin);
        var (deputy, _) = await UserAsync(api, "selc_consents_dep", DeputyDirector);
        var client = await ClientAsync(sys, "Согласова");
        // A deputy director may not record consents.
        Assert.Equal(HttpStatusCode.Forbidden, (await deputy.PostAsJsonAsync("/api/selletor/consents", new { clientId = client, consentType = "PD", method = "PaperSigned" })).StatusCode);
        // No method is sent here, so it is optional for a stored consent.
        var id = (await Ok(await sys.PostAsJsonAsync("/api/selletor/consents", new { clientId = client, consentType = "PD" }))).GetProperty("id").GetGuid();
        Assert.True(Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/consents?clientId={client}"))).EnumerateArray()).GetProperty("isActive").GetBoolean());
        // The revoke reason is sent as a bare JSON string, not as an object.
        var revoked = await Ok(await sys.PutAsJsonAsync($"/api/selletor/consents/{id}/revoke", "Отозвано клиентом"));
        Assert.Equal((false, "Отозвано клиентом"), (revoked.GetProperty("isActive").GetBoolean(), revoked.GetProperty("revokeReason").GetString()));
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/consents/{id}")).StatusCode);
        Assert.Empty((await Ok(await sys.GetAsync($"/api/selletor/consents?clientId={client}"))).EnumerateArray());

        // Each form type is printed as PDF and as Word and identified by a phrase from its title.
        // Both outputs use the same template.
        foreach (var (type, title) in new[] { ("CONSENT", "персональных данных"), ("IDS", "на виды медицинских"), ("IDS2", "на медицинское вмешательство"), ("PHOTO_VIDEO", "видеосъёмку"), ("ESIGN", "электронной подписи") })
        {
            var pdf = PdfText(await sys.GetByteArrayAsync($"/api/selletor/consents/{client}/generate?type={type}"));
            Assert.Contains(title, pdf);
            Assert.Contains("Согласова Иван Петрович", pdf);
            Assert.Contains(title, DocxText(await sys.GetByteArrayAsync($"/api/selletor/consents/{client}/generate?type={type}&format=docx")));
        }
        // An unknown form type gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.GetAsync($"/api/selletor/consents/{client}/generate?type=OTHER&format=pdf")).StatusCode);
    }

    /// <summary>
    /// Checks templates end to end: listing, reading, preview, HTML edits and resets, new slot and
    /// custom templates, Word import and export, and the built-in editor's round trip. Every edit
    /// is undone so later tests see the built-in texts.
    /// </summary>
    [Fact]
    public async Task Templates_listed_read_previewed_edited_reset_created_downloaded_uploaded_and_used_by_generation()
    {
        var (sys, _) = await UserAsync(api, "selc_templates", SysAdmin);
        var (acc, _) = await UserAsync(api, "selc_templates_acc", Accountant);
        var client = await ClientAsync(sys, "Шаблонова");
        const string photo = "paid-contract-photo-video.html";
        var builtIn = (await Ok(await sys.GetAsync("/api/selletor/templates"))).EnumerateArray().Where(t => t.GetProperty("builtIn").GetBoolean()).ToList();
        // The list holds exactly 25 built-in templates.
        Assert.Equal(25, builtIn.Count);
        Assert.Contains(builtIn, t => t.GetProperty("label").GetString() == "Социальные · Мобильная служба (дети) · Акт");
        // Templates use double-brace placeholders, which generation replaces with client data.
        Assert.Contains("{{m.customer_full_name}}", (await Ok(await sys.GetAsync($"/api/selletor/templates/{photo}"))).GetProperty("content").GetString());
        Assert.Contains("Пробный", PdfText(await (await sys.PostAsJsonAsync("/api/selletor/templates/preview-pdf", new { content = "<p>Пробный шаблон</p>" })).Content.ReadAsByteArrayAsync()));
        // Content that is only whitespace cannot be previewed.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync("/api/selletor/templates/preview-pdf", new { content = " " })).StatusCode);

        // Правка HTML — генерация идёт по ней; сброс — снова встроенный. Без права на справочники — отказ
        Assert.Equal((HttpStatusCode.Forbidden, HttpStatusCode.Forbidden), ((await acc.PutAsJsonAsync($"/api/selletor/templates/{photo}", new { content = "<p>x</p>" })).StatusCode,
            (await acc.DeleteAsync($"/api/selletor/templates/{photo}")).StatusCode));
        // Prints the photo and video consent as Word, so each step below can see which template
        // text generation used.
        async Task<string> Photo() => DocxText(await sys.GetByteArrayAsync($"/api/selletor/consents/{client}/generate?type=PHOTO_VIDEO&format=docx"));
        // The edited HTML is used at once, with the placeholder filled from the client's full
        // name.
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/templates/{photo}", new { content = "<h1>Съёмка разрешена: {{m.customer_full_name}}</h1>" }));
        Assert.Contains("Съёмка разрешена: Шаблонова Иван Петрович", await Photo());
        // LayoutDocx and AssertLayout come from ContractsTests. They check that a Word upload's
        // layout reaches the generated document.
        await Ok(await PostFileAsync(sys, $"/api/selletor/templates/{photo}/upload-word", LayoutDocx(), "t.docx"));
        AssertLayout(await sys.GetByteArrayAsync($"/api/selletor/consents/{client}/generate?type=PHOTO_VIDEO"));
        // Deleting a built-in template resets it, and generation goes back to the built-in title.
        Assert.Equal(HttpStatusCode.NoContent, (await sys.DeleteAsync($"/api/selletor/templates/{photo}")).StatusCode);
        Assert.StartsWith("Согласие на фото- и видеосъёмку", await Photo());

        // Новый шаблон: слот (занятый — конфликт) и свой с копией другого
        Assert.Equal(HttpStatusCode.Conflict, (await sys.PostAsJsonAsync("/api/selletor/templates", new { mode = "slot", service = "social", departmentKey = "adults", docType = "act" })).StatusCode);
        // A free slot gets a file name made of service, contract, department key and document
        // type.
        Assert.Equal("social-contract-adults-tpltest.html", (await Ok(await sys.PostAsJsonAsync("/api/selletor/templates", new { mode = "slot", service = "social", departmentKey = "adults", docType = "tpltest" }))).GetProperty("fileName").GetString());
        // A custom title becomes a lower-case, hyphenated file name with a custom prefix. The
        // content is copied from the photo and video template.
        var custom = (await Ok(await sys.PostAsJsonAsync("/api/selletor/templates", new { mode = "custom", title = "Copy test", copyFromFileName = photo }))).GetProperty("fileName").GetString();
        Assert.Equal("custom-copy-test.html", custom);
        // Copying from a template that does not exist is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await sys.PostAsJsonAsync("/api/selletor/templates", new { mode = "custom", title = "X", copyFromFileName = "none.html" })).StatusCode);
        Assert.StartsWith("Согласие на фото- и видеосъёмку", DocxText(await sys.GetByteArrayAsync($"/api/selletor/templates/{custom}/download")));

        // Word-файл: только .docx
        Assert.Equal(HttpStatusCode.BadRequest, (await PostFileAsync(sys, $"/api/selletor/templates/{custom}/upload-word", Docx("x"), "old.doc")).StatusCode);
        await Ok(await PostFileAsync(sys, $"/api/selletor/templates/{custom}/upload-word", Docx("Из Word: {{m.customer_full_name}}"), "t.docx"));
        // A Word upload is turned into HTML, and the placeholder survives unchanged.
        Assert.Contains("Из Word: {{m.customer_full_name}}", (await Ok(await sys.GetAsync($"/api/selletor/templates/{custom}"))).GetProperty("content").GetString());
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/templates/{custom}", new { content = "<p>Правка после Word</p>" }));
        Assert.Contains("Правка после Word", DocxText(await sys.GetByteArrayAsync($"/api/selletor/templates/{custom}/download")));

        // Встроенный редактор: открыть, сохранить, открыть снова — и генерация по сохранённому
        const string esign = "paid-contract-esign.html";
        // The built-in editor opens a template as HTML.
        Assert.Contains("простой электронной подписи", (await Ok(await sys.GetAsync($"/api/selletor/ixdezo-office/open?fileName={esign}"))).GetProperty("html").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await acc.PostAsJsonAsync("/api/selletor/ixdezo-office/save", new { fileName = esign, html = "<p>x</p>" })).StatusCode);
        await Ok(await sys.PostAsJsonAsync("/api/selletor/ixdezo-office/save", new { fileName = esign, html = "<p>Согласие ЭП из редактора: {{m.customer_full_name}}</p>" }));
        Assert.Contains("Согласие ЭП из редактора: {{m.customer_full_name}}", (await Ok(await sys.GetAsync($"/api/selletor/ixdezo-office/open?fileName={esign}"))).GetProperty("html").GetString());
        // Text saved through the editor is what generation then uses.
        Assert.Contains("Согласие ЭП из редактора: Шаблонова Иван Петрович", DocxText(await sys.GetByteArrayAsync($"/api/selletor/consents/{client}/generate?type=ESIGN&format=docx")));
        // Вложенный список другого вида, список и таблица в ячейке, серый фон, размер в %, полужирный в тексте вне абзаца —
        // в обоих конвертерах (редактор и GET шаблона); открытое и сохранённое снова не теряет вложенного пункта
        var html = "<ol><li>a<ul><li>b</li></ul></li><li>c</li></ol><table><tr><td><ol><li>d</li><li>e</li></ol><table><tr><td>f</td></tr></table></td></tr></table>"
            + "<div>g <b>h</b> <span style=\"font-size:150%;background-color:#eeeeee\">i</span></div>";
        // Two rounds: the second saves HTML that came back from the editor. This shows the
        // converted form is stable on reopening and that the nested item is not lost.
        for (var round = 0; round < 2; round++)
        {
            await Ok(await sys.PostAsJsonAsync("/api/selletor/ixdezo-office/save", new { fileName = esign, html }));
            html = (await Ok(await sys.GetAsync($"/api/selletor/ixdezo-office/open?fileName={esign}"))).GetProperty("html").GetString()!;
            // Both the editor's open and the template GET must return the same conversion.
            foreach (var h in new[] { html, (await Ok(await sys.GetAsync($"/api/selletor/templates/{esign}"))).GetProperty("content").GetString()! })
            {
                // The nested list comes out as a sibling right after its parent item.
                Assert.Contains("<ol><li>a</li><ul><li>b</li></ul><li>c</li></ol>", h);
                Assert.Contains("<ol><li>d</li><li>e</li></ol><table", h);
                Assert.Contains("<p>f</p>", h);
                // Loose text is wrapped in a paragraph and b becomes strong. 150% becomes 18pt,
                // which is 1.5 × 12pt.
                Assert.Contains("<p>g <strong>h</strong> <span style=\"font-size:18pt", h);
                // The grey background must not come back as a yellow highlight.
                Assert.DoesNotContain("#ffff00", h);
            }
        }
        // Builds a Word file with content controls: one holding a block, one inside a run.
        var sdt = new MemoryStream(); // Word с полями содержимого (блок и в строке)
        using (var word = WordprocessingDocument.Create(sdt, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            word.AddMainDocumentPart().Document = new Document(new Body(new SdtBlock(new SdtContentBlock(new Paragraph(new Run(new Text("Поле"))))),
                new Paragraph(new Run(new Text("Имя:")), new SdtRun(new SdtContentRun(new Run(new Text("{{m.customer_full_name}}")))))));
        await Ok(await PostFileAsync(sys, $"/api/selletor/templates/{esign}/upload-word", sdt.ToArray(), "f.docx"));
        // The content controls are unwrapped. Their text becomes ordinary paragraph text, and the
        // placeholder is kept.
        Assert.Contains("<p>Поле</p><p>Имя:{{m.customer_full_name}}</p>", (await Ok(await sys.GetAsync($"/api/selletor/ixdezo-office/open?fileName={esign}"))).GetProperty("html").GetString());
        // Resets the e-signature template for later tests. The status is not checked.
        await sys.DeleteAsync($"/api/selletor/templates/{esign}");
        // Opening an unknown template in the editor gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await sys.GetAsync("/api/selletor/ixdezo-office/open?fileName=none.html")).StatusCode);
    }
}
