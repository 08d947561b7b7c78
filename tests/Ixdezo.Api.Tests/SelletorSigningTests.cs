/*
 * Integration tests that drive the Selletor signing endpoints over HTTP against the shared "api"
 * fixture. They cover the employee's KEP as a detached CMS over the generated docx, the patient's
 * PEP through an SMS code, cancelling to a paper signature, the code lockout and expiry rules, and
 * the signature journal with its permission check. Private helpers build a concluded contract with
 * its document package, post a CMS signature, verify with the last SMS code the fixture captured,
 * and read the message of a 400 response. Two places go straight to SelletorDbContext: one finds
 * the stored KEP file, the other ages a pending code. Within each test, documents are generated
 * before kep-data or send-otp, and send-otp comes before verify-otp.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Ixdezo.Api.Selletor.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;
using static Ixdezo.Api.Tests.SelletorTests;
using static Ixdezo.Api.Tests.SelletorContractsTests;

namespace Ixdezo.Api.Tests;

/// <summary>Issue 10: Selletor e-signing of contracts and acts (employee's KEP, patient's SMS code), the signature journal.</summary>
[Collection("api")]
public class SelletorSigningTests(ApiFactory api)
{
    /// <summary>
    /// Route prefix for every signing endpoint. Journal, status, kep and otp URLs are all built
    /// from it.
    /// </summary>
    private const string S = "/api/selletor/signing";

    /// <summary>A concluded contract (status Concluded) of a new client with its document package generated.</summary>
    private static async Task<(Guid Id, string Number)> ConcludedContractAsync(HttpClient sys, string lastName)
    {
        // Creates a fresh client, a department coded "ВР" and a contract between them, so each
        // caller gets its own contract and journal rows.
        var id = await ContractAsync(sys, await ClientAsync(sys, lastName), await DepartmentAsync(sys, "ВР"));
        // Appending "/2026" puts a slash in the number. This is why the journal search later
        // passes it through Uri.EscapeDataString.
        var contractNumber = (await Ok(await sys.GetAsync($"/api/selletor/contracts/{id}"))).GetProperty("contractNumber").GetString() + "/2026"; // номер с косой чертой
        // Status 4 is the value the rules test calls Concluded. The contract test expects a
        // contract in this status to move to 1 (Active) once it is fully signed.
        await Ok(await sys.PutAsJsonAsync($"/api/selletor/contracts/{id}", new { contractNumber, status = 4 }));
        // Without a generated package, both send-otp and kep-data answer "Сначала сгенерируйте
        // пакет документов", as the rules test shows.
        await Ok(await sys.PostAsync($"/api/selletor/contracts/{id}/generate-documents", null));
        return (id, contractNumber!);
    }

    /// <summary>Signs the document bytes with a detached CMS and stores it as the employee's KEP.</summary>
    private static Task<HttpResponseMessage> KepAsync(HttpClient sys, string url, byte[] doc, string hash, X509Certificate2 cert) =>
        sys.PostAsJsonAsync(url, new { signatureBase64 = SigningTests.Cms(doc, cert), documentHash = hash, certificateSubject = cert.Subject, certificateThumbprint = cert.Thumbprint, certificateIssuer = cert.Issuer });

    /// <summary>
    /// Posts the most recent code the fixture recorded for that phone, so it must follow a send-otp
    /// to the same number. Ok is expected to accept the response.
    /// </summary>
    private async Task<JsonElement> VerifyAsync(HttpClient sys, string url, string phone) =>
        await Ok(await sys.PostAsJsonAsync(url, new { code = await api.LastSmsCodeAsync(phone) }));

    /// <summary>
    /// Checks for 400 before reading the body. A success response therefore fails here rather than
    /// returning an empty message.
    /// </summary>
    private static async Task<string> MessageAsync(HttpResponseMessage r)
    {
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString()!;
    }

    [Fact]
    public async Task A_contract_is_signed_by_the_employees_kep_and_the_patients_sms_code_into_a_signed_pdf()
    {
        // Runs as a SysAdmin so that no permission check gets in the way of the signing flow.
        var (sys, _) = await UserAsync(api, "sels_contract", SysAdmin);
        var (id, number) = await ConcludedContractAsync(sys, "Подписова");

        // КЭП сотрудника: docx договора и его хэш, отсоединённая подпись хранится рядом с файлом
        var data = await Ok(await sys.GetAsync($"{S}/contracts/{id}/kep-data"));
        // The contract's kep-data returns the docx as base64 together with its hash.
        var docx = Convert.FromBase64String(data.GetProperty("documentBase64").GetString()!);
        var hash = data.GetProperty("documentHash").GetString()!;
        // The server's hash is the lowercase hex SHA-256 of exactly the docx bytes it sends, and
        // the client signs those same bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(docx)).ToLowerInvariant(), hash);
        using var cert = SigningTests.Certificate("Сотрудников Семён");
        await Ok(await KepAsync(sys, $"{S}/contracts/{id}/kep", docx, hash, cert));
        // The stored file holds only the signature, so it can be checked only with the docx
        // supplied as detached content.
        var cms = new SignedCms(new ContentInfo(docx), detached: true);
        cms.Decode(await File.ReadAllBytesAsync(await KepPathAsync(id)));
        // verifySignatureOnly checks the signature math but skips certificate chain and validity
        // checks, which lets a certificate made inside the tests pass.
        cms.CheckSignature(verifySignatureOnly: true);

        // ПЭП заказчика: код из SMS, неверный код считается
        var sent = await Ok(await sys.PostAsJsonAsync($"{S}/contracts/{id}/send-otp", new { phone = "+79991010001" }));
        // The masked phone keeps the first five and the last four characters: "+79991010001"
        // becomes "+7999***0001".
        Assert.Equal("+7999***0001", sent.GetProperty("phone").GetString());
        Assert.Contains($"Договор {number}. Код для электронного подписания", await api.LastSmsAsync("+79991010001"));
        Assert.True((await Ok(await sys.GetAsync($"{S}/contracts/{id}/status"))).GetProperty("pepPending").GetBoolean());
        // One wrong code leaves 4 attempts, so a session allows five tries in all, which matches
        // the lockout test.
        Assert.EndsWith("Осталось попыток: 4", await MessageAsync(await sys.PostAsJsonAsync($"{S}/contracts/{id}/verify-otp", new { code = "000000" })));
        await VerifyAsync(sys, $"{S}/contracts/{id}/verify-otp", "+79991010001");

        var status = await Ok(await sys.GetAsync($"{S}/contracts/{id}/status"));
        // Both flags must be set before the contract changes status.
        Assert.True(status.GetProperty("hasKep").GetBoolean() && status.GetProperty("hasPep").GetBoolean());
        var contract = await Ok(await sys.GetAsync($"/api/selletor/contracts/{id}"));
        // Finishing both signatures moves the contract from 4 to 1 and stamps workflow.signedAt.
        Assert.Equal(1, contract.GetProperty("status").GetInt32()); // Concluded → Active
        Assert.NotEqual(JsonValueKind.Null, contract.GetProperty("workflow").GetProperty("signedAt").ValueKind);

        // The signed PDF is reached through generatedDocId from the status response, and its text
        // is pulled out by ContractsTests.PdfText.
        var pdf = ContractsTests.PdfText(await sys.GetByteArrayAsync($"/api/selletor/documents/{status.GetProperty("generatedDocId").GetGuid()}/download"));
        // The PDF must carry the contract number, both signature stamps, the signature sheet, the
        // certificate subject and the masked phone.
        foreach (var text in new[] { $"Договор № {number}", "ДОКУМЕНТ ПОДПИСАН УСИЛЕННОЙ КВАЛИФИЦИРОВАННОЙ", "ДОКУМЕНТ ПОДПИСАН ПРОСТОЙ ЭЛЕКТРОННОЙ ПОДПИСЬЮ", "Лист электронных подписей", "CN=Сотрудников Семён", "+7999***0001" })
            Assert.Contains(text, pdf);
    }

    [Fact]
    public async Task An_act_is_rendered_if_missing_signed_by_sms_code_and_then_kep_closing_it_and_its_signed_pdf_rebuilt()
    {
        var (sys, _) = await UserAsync(api, "sels_act", SysAdmin);
        var client = await ClientAsync(sys, "Актоподписова");
        var contract = await ContractAsync(sys, client, await DepartmentAsync(sys, "ВР"));
        // Creating an act from a contract also produces a document in the "act-generated"
        // category, which the next line picks up.
        var act = (await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{contract}", null))).GetProperty("act").GetProperty("id").GetGuid();
        var actDoc = Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/documents?clientId={client}&category=act-generated"))).EnumerateArray()).GetProperty("id").GetGuid();
        // Deleting that document forces send-otp to render the act docx again.
        await sys.DeleteAsync($"/api/selletor/documents/{actDoc}");

        // Код по SMS: docx акта формируется заново; после подписания акт закрыт
        await Ok(await sys.PostAsJsonAsync($"{S}/acts/{act}/send-otp", new { phone = "+79991010002" }));
        // The single act-generated document now has a different id, which proves it was rebuilt
        // rather than reused.
        Assert.NotEqual(actDoc, Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/documents?clientId={client}&category=act-generated"))).EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Contains("Акт ACT-", await api.LastSmsAsync("+79991010002"));
        // The SMS code alone is enough to close the act. The KEP is added later.
        await VerifyAsync(sys, $"{S}/acts/{act}/verify-otp", "+79991010002");
        var closed = Assert.Single((await Ok(await sys.GetAsync($"/api/selletor/acts?clientId={client}"))).EnumerateArray());
        // Status 2 with a closingDate set is what the test treats as closed.
        Assert.Equal(2, closed.GetProperty("status").GetInt32());
        Assert.NotEqual(JsonValueKind.Null, closed.GetProperty("closingDate").ValueKind);

        // КЭП после ПЭП — подписанный PDF пересобирается с обеими отметками
        var data = await Ok(await sys.GetAsync($"{S}/acts/{act}/kep-data"));
        // Act kep-data names its fields "base64" and "hash", whereas contract kep-data uses
        // "documentBase64" and "documentHash".
        var actDocx = Convert.FromBase64String(data.GetProperty("base64").GetString()!);
        using var cert = SigningTests.Certificate("Актов Семён");
        // Appending a zero byte signs content that differs from the stored act. The server checks
        // the CMS against its own file and rejects it.
        Assert.Equal("Подпись не соответствует файлу акта", await MessageAsync(await KepAsync(sys, $"{S}/acts/{act}/kep", [.. actDocx, 0], data.GetProperty("hash").GetString()!, cert)));
        await Ok(await KepAsync(sys, $"{S}/acts/{act}/kep", actDocx, data.GetProperty("hash").GetString()!, cert));
        var status = await Ok(await sys.GetAsync($"{S}/acts/{act}/status"));
        // fullySigned turns true only after the KEP is added on top of the earlier PEP, and the
        // rebuilt PDF then appears under signedDocumentId.
        Assert.True(status.GetProperty("fullySigned").GetBoolean());
        var pdf = ContractsTests.PdfText(await sys.GetByteArrayAsync($"/api/selletor/documents/{status.GetProperty("signedDocumentId").GetGuid()}/download"));
        foreach (var text in new[] { "Акт № ACT-", "ДОКУМЕНТ ПОДПИСАН ПРОСТОЙ ЭЛЕКТРОННОЙ ПОДПИСЬЮ", "Лист электронных подписей", "CN=Актов Семён", "+7999***0002" })
            Assert.Contains(text, pdf);
    }

    [Fact]
    public async Task Cancelling_electronic_signing_drops_the_kep_and_the_code_and_records_a_paper_signature()
    {
        var (sys, _) = await UserAsync(api, "sels_cancel", SysAdmin);
        // Starts from a state with the KEP stored and a code sent.
        var (id, number) = await ConcludedContractAsync(sys, "Бумажнова");
        var data = await Ok(await sys.GetAsync($"{S}/contracts/{id}/kep-data"));
        using var cert = SigningTests.Certificate("Отменов Семён");
        await Ok(await KepAsync(sys, $"{S}/contracts/{id}/kep", Convert.FromBase64String(data.GetProperty("documentBase64").GetString()!), data.GetProperty("documentHash").GetString()!, cert));
        await Ok(await sys.PostAsJsonAsync($"{S}/contracts/{id}/send-otp", new { phone = "+79991010003" }));

        // Cancelling runs while the code is still pending.
        await Ok(await sys.PostAsync($"{S}/contracts/{id}/cancel-electronic", null));
        var status = await Ok(await sys.GetAsync($"{S}/contracts/{id}/status"));
        // After cancelling, the KEP and the pending code are gone, the PEP is marked cancelled,
        // and the contract counts as signed on paper.
        Assert.Equal((false, false, true, true), (status.GetProperty("hasKep").GetBoolean(), status.GetProperty("pepPending").GetBoolean(),
            status.GetProperty("pepCancelled").GetBoolean(), status.GetProperty("isSigned").GetBoolean()));
        // A paper signature moves the contract to 1 (Active), the same as a full electronic
        // signing.
        Assert.Equal(1, (await Ok(await sys.GetAsync($"/api/selletor/contracts/{id}"))).GetProperty("status").GetInt32());
        // The signing row and its path still exist, since KepPathAsync would otherwise throw, but
        // the file itself has been deleted.
        Assert.False(File.Exists(await KepPathAsync(id)));
        // limit=3 matches the three events the cancellation should write for this contract.
        var journal = (await Ok(await sys.GetAsync($"{S}/journal?search={Uri.EscapeDataString(number)}&limit=3"))).GetProperty("items").EnumerateArray();
        // Order() sorts the event names alphabetically, so the check does not depend on how the
        // journal orders them.
        Assert.Equal(["cancelled", "kep_deleted", "manual_signed"], journal.Select(j => j.GetProperty("event").GetString()).Order());
        // The code sent before cancelling is now refused because its session is gone.
        Assert.StartsWith("Нет активного сеанса", await MessageAsync(await sys.PostAsJsonAsync($"{S}/contracts/{id}/verify-otp", new { code = await api.LastSmsCodeAsync("+79991010003") })));
    }

    [Fact]
    public async Task Sms_code_rules_lock_after_five_wrong_codes_expire_and_a_resent_code_replaces_the_old_one()
    {
        var (sys, _) = await UserAsync(api, "sels_rules", SysAdmin);
        // This contract is never given a document package, so it exercises the precondition
        // errors.
        var bare = await ContractAsync(sys, await ClientAsync(sys, "Безпакетова"), await DepartmentAsync(sys, "ВР"));
        Assert.Equal("Сначала сгенерируйте пакет документов", await MessageAsync(await sys.PostAsJsonAsync($"{S}/contracts/{bare}/send-otp", new { phone = "+79991010004" })));
        Assert.Equal("Сначала сгенерируйте пакет документов", await MessageAsync(await sys.GetAsync($"{S}/contracts/{bare}/kep-data")));
        // Unknown contract and act ids give 404 rather than 400.
        Assert.Equal(HttpStatusCode.NotFound, (await sys.GetAsync($"{S}/contracts/{Guid.NewGuid()}/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await sys.GetAsync($"{S}/acts/{Guid.NewGuid()}/status")).StatusCode);

        var (id, _) = await ConcludedContractAsync(sys, "Правилова");
        var verify = $"{S}/contracts/{id}/verify-otp";
        // Verifying before any send-otp finds no session.
        Assert.StartsWith("Нет активного сеанса", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code = "123456" })));
        // A blank code is rejected before any session lookup.
        Assert.Equal("Введите код из SMS", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code = " " })));
        // Invalid base64 is reported before the signature is compared with the file.
        Assert.Equal("Некорректная подпись (base64)", await MessageAsync(await sys.PostAsJsonAsync($"{S}/contracts/{id}/kep", new { signatureBase64 = "не base64", documentHash = "x" })));
        // "MIIB" is valid base64 but does not match the contract file.
        Assert.Equal("Подпись не соответствует файлу договора", await MessageAsync(await sys.PostAsJsonAsync($"{S}/contracts/{id}/kep", new { signatureBase64 = "MIIB", documentHash = "x" })));
        var data = await Ok(await sys.GetAsync($"{S}/contracts/{id}/kep-data"));
        using var cert = SigningTests.Certificate("Правилов Семён");
        await Ok(await KepAsync(sys, $"{S}/contracts/{id}/kep", Convert.FromBase64String(data.GetProperty("documentBase64").GetString()!), data.GetProperty("documentHash").GetString()!, cert));
        // The already-signed check comes before the file match: the same "MIIB" payload now gets a
        // different message.
        Assert.Equal("Договор уже подписан КЭП сотрудника", await MessageAsync(await sys.PostAsJsonAsync($"{S}/contracts/{id}/kep", new { signatureBase64 = "MIIB", documentHash = "x" })));

        // Повторная отправка: прежний код больше не действует
        const string phone = "+79991010005";
        await Ok(await sys.PostAsJsonAsync($"{S}/contracts/{id}/send-otp", new { phone }));
        var first = await api.LastSmsCodeAsync(phone);
        // A second send-otp replaces the session, so the first code stops working.
        await Ok(await sys.PostAsJsonAsync($"{S}/contracts/{id}/send-otp", new { phone }));
        var code = await api.LastSmsCodeAsync(phone);
        // The stale code counts as a failed attempt: 5 minus 1 leaves 4.
        Assert.Equal("Неверный код. Осталось попыток: 4", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code = first })));

        // Пятая ошибка блокирует на 15 минут — и верный код не принимается
        var wrong = code == "000000" ? "111111" : "000000";
        // Three more failures count down 3, 2, 1, bringing the total to four.
        for (var left = 3; left > 0; left--)
            Assert.Equal($"Неверный код. Осталось попыток: {left}", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code = wrong })));
        // The fifth failure locks the session for 15 minutes.
        Assert.EndsWith("заблокировано на 15 минут.", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code = wrong })));
        // During the lock even the correct code is refused.
        Assert.Equal("Превышено число попыток. Повторите через 15 мин.", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code })));

        // Срок кода (тест переносит ExpiresAt в прошлое через SelletorDbContext — конечной точки для этого нет)
        await Ok(await sys.PostAsJsonAsync($"{S}/contracts/{id}/send-otp", new { phone }));
        // Only the row with status "pending" is moved, and it is set one minute into the past.
        using (var scope = api.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<SelletorDbContext>().ContractSignings.Where(s => s.ContractId == id && s.Status == "pending")
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.ExpiresAt, DateTime.UtcNow.AddMinutes(-1)));
        // The first attempt after expiry reports expiry.
        Assert.StartsWith("Срок действия кода истёк", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code = await api.LastSmsCodeAsync(phone) })));
        // After reporting expiry, the session no longer counts as active.
        Assert.StartsWith("Нет активного сеанса", await MessageAsync(await sys.PostAsJsonAsync(verify, new { code = await api.LastSmsCodeAsync(phone) })));
        // Failed and expired codes leave the contract unsigned.
        Assert.Equal(4, (await Ok(await sys.GetAsync($"/api/selletor/contracts/{id}"))).GetProperty("status").GetInt32()); // не подписан — остаётся Concluded
    }

    [Fact]
    public async Task The_signature_journal_shows_contract_and_act_events_by_filters_and_needs_view_audit()
    {
        var (sys, _) = await UserAsync(api, "sels_journal", SysAdmin);
        // The Accountant user only reads the journal. Its access depends on the view_audit
        // permission.
        var (acc, _) = await UserAsync(api, "sels_journal_acc", Accountant);
        var client = await ClientAsync(sys, "Журналова");
        var contract = await ContractAsync(sys, client, await DepartmentAsync(sys, "ВР"));
        // The package is generated but the contract is not set to Concluded, so this shows
        // send-otp needs only the documents.
        await Ok(await sys.PostAsync($"/api/selletor/contracts/{contract}/generate-documents", null));
        var act = (await Ok(await sys.PostAsync($"/api/selletor/acts/from-contract/{contract}", null))).GetProperty("act").GetProperty("id").GetGuid();
        await Ok(await sys.PostAsJsonAsync($"{S}/contracts/{contract}/send-otp", new { phone = "+79991010006" }));
        // The wrong code is there only to write an otp_failed event. Its message is ignored.
        await MessageAsync(await sys.PostAsJsonAsync($"{S}/contracts/{contract}/verify-otp", new { code = "000000" }));
        await Ok(await sys.PostAsJsonAsync($"{S}/acts/{act}/send-otp", new { phone = "+79991010007" }));

        // Searches by the lowercase surname, so the search must match the client's "Журналова"
        // regardless of case.
        async Task<List<JsonElement>> Journal(HttpClient c, string query) =>
            (await Ok(await c.GetAsync($"{S}/journal?search={Uri.EscapeDataString("журналова")}&{query}"))).GetProperty("items").EnumerateArray().ToList();
        // The three calls ran in the order contract otp_sent, otp_failed, act otp_sent, and the
        // journal lists them newest first.
        Assert.Equal(["act:otp_sent", "contract:otp_failed", "contract:otp_sent"],
            (await Journal(acc, "")).Select(j => j.GetProperty("entityType").GetString() + ":" + j.GetProperty("event").GetString()));
        var failed = Assert.Single(await Journal(acc, "type=PEP&eventName=otp_failed"));
        // The failed entry records one attempt, no success, and the masked phone.
        Assert.Equal((1, false, "+7999***0006"), (failed.GetProperty("failedAttempts").GetInt32(), failed.GetProperty("success").GetBoolean(), failed.GetProperty("patientPhoneMasked").GetString()));
        Assert.Single(await Journal(acc, "limit=1"));
        Assert.Empty(await Journal(acc, "type=KEP"));
        // A "to" date of yesterday in UTC excludes everything created today.
        Assert.Empty(await Journal(acc, $"to={DateTime.UtcNow.AddDays(-1):yyyy-MM-dd}"));
        // A "from" date of today in UTC keeps all three events.
        Assert.Equal(3, (await Journal(acc, $"from={DateTime.UtcNow:yyyy-MM-dd}")).Count);

        await Ok(await SetPermissionAsync(sys, "Accountant", "view_audit", false));
        // The finally block restores the permission because other tests in the "api" collection
        // share the fixture.
        try { Assert.Equal(HttpStatusCode.Forbidden, (await acc.GetAsync($"{S}/journal")).StatusCode); }
        finally { await Ok(await SetPermissionAsync(sys, "Accountant", "view_audit", true)); }
    }

    /// <summary>Where the contract's KEP signature file was stored.</summary>
    private async Task<string> KepPathAsync(Guid contractId)
    {
        // Opens its own DI scope so the DbContext is independent of the request pipeline.
        using var scope = api.Services.CreateScope();
        // SingleAsync expects exactly one KEP row for the contract and throws if there are none or
        // more than one.
        return (await scope.ServiceProvider.GetRequiredService<SelletorDbContext>().ContractSignings
            .Where(s => s.ContractId == contractId && s.SignatureType == "KEP").Select(s => s.SignatureFilePath).SingleAsync())!;
    }
}
