/*
 * Integration tests for electronic signing over HTTP through the shared ApiFactory host: an
 * employee's signature with a certificate from the current user's store, a patient's SMS-code
 * signature in the office or through a public link, detached CMS signatures on contracts, route
 * sheets and acts, and the signature journal. SetupAsync creates a department, a patient and a
 * contract template with a DOCX that holds signature stamp placeholders, and returns a function
 * that makes draft contracts by number. Each test creates self-signed certificates. Verification
 * is expected to fail until TrustedRoot puts the certificate in the user's root store. SMS texts
 * and codes are read back from the factory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Ixdezo.Api.Data;
using Ixdezo.Api.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Ixdezo.Api.Tests.ApiFactory;
using static Ixdezo.Api.Tests.ContractsTests;

namespace Ixdezo.Api.Tests;

/// <summary>Issue 6: e-signing of contracts and acts (KEP and SMS code), detached signatures, the signature journal.</summary>
[Collection("api")]
public class SigningTests(ApiFactory api)
{
    /// <summary>
    /// The HTML body names the contract number and patient and has places for both signatures and
    /// both stamp marks, so each test can check which of them gets filled.
    /// </summary>
    private const string Html = "<p>Договор № {{Договор.Номер}}, пациент {{Пациент.ФИО}}</p>"
        + "{{Подпись.Сотрудника}}{{Подпись.Сотрудника.ОтметкаКЭП}}{{Подпись.Пациента}}{{Подпись.Пациента.ОтметкаЭП}}";

    /// <summary>
    /// The DOCX built by ContractsTests.Docx holds the number and both stamp placeholders, so the
    /// DOCX downloads can be checked for the stamp texts.
    /// </summary>
    private static readonly byte[] ContractDocx = Docx("Договор № {{Договор.Номер}}", "{{Подпись.Сотрудника.ОтметкаКЭП}}", "{{Подпись.Пациента.ОтметкаЭП}}");

    /// <summary>A department, a patient and a contract template with a DOCX; returns a maker of draft contracts.</summary>
    private async Task<(HttpClient Admin, (int Dep, int Signer, string Name) D, Func<string, Task<int>> Contract)> SetupAsync(string name, string code)
    {
        var admin = await api.AdminAsync();
        var d = await DepartmentAsync(admin, name, code);
        var client = await ClientAsync(admin, name + "ов");
        var tpl = await TemplateAsync(admin, d.Dep, Html);
        await Ok(await admin.PostAsync($"/api/templates/{tpl}/docx", Form(ContractDocx, "t.docx")));
        // The returned function posts a draft contract for the same client, department and
        // template, using the given number, and returns its id.
        return (admin, d, async number => (await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(client, d, tpl, number)))).GetProperty("id").GetInt32());
    }

    internal static X509Certificate2 Certificate(string name)
    {
        using var rsa = RSA.Create(2048);
        // RSA 2048 with SHA-256 and PKCS#1 padding. Validity starts one day back, so the
        // certificate is already valid when used, and runs one year ahead.
        return new CertificateRequest($"CN={name}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>Keeps the certificate among the trusted roots of the current user (X509 Root) until disposed.</summary>
    private sealed class TrustedRoot : IDisposable
    {
        /// <summary>
        /// The CurrentUser root store is opened read-write in the constructor and stays open until
        /// Dispose removes the certificate and closes it.
        /// </summary>
        private readonly X509Store _root = new(StoreName.Root, StoreLocation.CurrentUser);
        private readonly X509Certificate2 _cert;
        public TrustedRoot(X509Certificate2 cert) { _cert = cert; _root.Open(OpenFlags.ReadWrite); _root.Add(cert); }
        public void Dispose() { _root.Remove(_cert); _root.Dispose(); }
    }

    /// <summary>A detached CMS over the bytes, as the CryptoPro browser plug-in sends it.</summary>
    internal static string Cms(byte[] data, X509Certificate2 cert)
    {
        // detached: true leaves the data out of the encoded message, so a verifier must be given
        // the document bytes or their hash separately.
        var cms = new SignedCms(new ContentInfo(data), detached: true);
        cms.ComputeSignature(new CmsSigner(cert));
        // Returns the DER encoding of the signed message as base64.
        return Convert.ToBase64String(cms.Encode());
    }

    /// <summary>Signs what api/signatures/{type}/{id}/data gives and saves the signature; returns the save answer.</summary>
    private static async Task<HttpResponseMessage> SaveKepAsync(HttpClient admin, string entity, X509Certificate2 cert, Func<byte[], string>? sign = null, string? hash = null)
    {
        // Reads the exact bytes the server will check, and asserts that documentHash is their
        // lower-case hex SHA-256, the same form posted back.
        var data = await Ok(await admin.GetAsync($"/api/signatures/{entity}/data"));
        var bytes = Convert.FromBase64String(data.GetProperty("fileBase64").GetString()!);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), data.GetProperty("documentHash").GetString());
        // sign replaces the default CMS to produce bad signatures, and hash replaces the server's
        // hash to claim a different document.
        return await admin.PostAsJsonAsync($"/api/signatures/{entity}", new
        {
            signatureBase64 = (sign ?? (b => Cms(b, cert)))(bytes), documentHash = hash ?? data.GetProperty("documentHash").GetString(),
            certificateSubject = cert.Subject, certificateThumbprint = cert.Thumbprint, certificateIssuer = cert.Issuer,
        });
    }

    private static async Task<string> HtmlAsync(HttpClient admin, int contract) =>
        (await Ok(await admin.GetAsync($"/api/contracts/{contract}"))).GetProperty("htmlContent").GetString()!;

    [Fact]
    public async Task Employee_signs_a_contract_with_a_certificate_from_the_store_or_marks_it_signed()
    {
        var (admin, _, newContract) = await SetupAsync("Кэпное", "КП");
        var contract = await newContract("1");
        // A random 6-character suffix on the common name keeps each run's certificate apart from
        // others left in the store.
        using var cert = Certificate("Сотрудникова Анна " + Guid.NewGuid().ToString("N")[..6]);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        try
        {
            // The server reads the same user's My store, so the certificate added just above must
            // appear in the list, found by thumbprint.
            var listed = (await Ok(await admin.GetAsync("/api/signings/certificates"))).EnumerateArray().Single(c => c.GetProperty("thumbprint").GetString() == cert.Thumbprint);
            Assert.Equal(cert.GetNameInfo(X509NameType.SimpleName, false), listed.GetProperty("commonName").GetString());

            var signed = await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/sign-employee", new { })); // без отпечатка: первый сертификат хранилища
            Assert.Equal((false, "CAdES-BES (SHA-256, RSA)"), (signed.GetProperty("isTestSignature").GetBoolean(), signed.GetProperty("algorithm").GetString()));
        }
        finally
        {
            // Removed in finally so a failed assertion does not leave the certificate in the
            // store.
            store.Remove(cert);
        }

        using (var scope = api.Services.CreateScope())
        {
            var sig = await scope.ServiceProvider.GetRequiredService<AppDbContext>().DocumentSignatures.SingleAsync(s => s.EntityType == "contract" && s.EntityId == contract);
            var crypto = scope.ServiceProvider.GetRequiredService<CryptoProService>();
            // The signature was made over the document bytes, and VerifySignature takes their
            // SHA-256 decoded from the stored hex hash.
            Assert.False(crypto.VerifySignature(Convert.FromHexString(sig.DocumentHash), Convert.FromBase64String(sig.SignatureBase64))); // самоподписанный сертификат не доверен
            using var trusted = new TrustedRoot(cert);
            Assert.True(crypto.VerifySignature(Convert.FromHexString(sig.DocumentHash), Convert.FromBase64String(sig.SignatureBase64)));
            // Replacing 'a' with 'b' in the hex hash gives a different digest, which must fail
            // even with the certificate trusted.
            Assert.False(crypto.VerifySignature(Convert.FromHexString(sig.DocumentHash.Replace('a', 'b')), Convert.FromBase64String(sig.SignatureBase64)));
            Assert.Equal((true, cert.Thumbprint), (sig.Verified, sig.CertificateThumbprint));
        }
        var status = await Ok(await admin.GetAsync($"/api/signings/contracts/{contract}/employee-signing-status"));
        Assert.Equal("employee_signed", status.GetProperty("status").GetString());
        Assert.Contains("Отпечаток сертификата: " + cert.Thumbprint, await HtmlAsync(admin, contract));
        // The certificate serial number appears in the DOCX stamp, while the HTML stamp above
        // carries the thumbprint.
        Assert.Contains("Сертификат № " + cert.SerialNumber, DocxText(await admin.GetByteArrayAsync($"/api/contracts/{contract}/docx")));
        Assert.Contains("уже подписан сотрудником", await (await admin.PostAsync($"/api/signings/contracts/{contract}/sign-employee", null)).Content.ReadAsStringAsync());
        // An unknown thumbprint on a fresh contract is refused with a message naming it.
        var unknown = await admin.PostAsJsonAsync($"/api/signings/contracts/{await newContract("2")}/sign-employee", new { certificateThumbprint = "00FF" });
        Assert.Contains("00FF не найден", await unknown.Content.ReadAsStringAsync());

        var marked = await newContract("3");
        // Marks the contract signed without a certificate; the DOCX stamp still states the
        // qualified (КЭП) kind.
        await Ok(await admin.PostAsync($"/api/signings/contracts/{marked}/mark-employee-signed", null));
        Assert.Equal("signed", (await Ok(await admin.GetAsync($"/api/contracts/{marked}"))).GetProperty("status").GetString());
        Assert.Contains("Вид подписи: усиленная квалифицированная (КЭП)", DocxText(await admin.GetByteArrayAsync($"/api/contracts/{marked}/docx")));
        // A second mark on an already signed contract answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/signings/contracts/{marked}/mark-employee-signed", null)).StatusCode);
    }

    [Fact]
    public async Task Patient_signs_in_the_office_with_the_sms_code_the_html_docx_and_pdf_carry_it()
    {
        var (admin, d, newContract) = await SetupAsync("Офисное", "ОФ");
        var contract = await newContract("1");
        // The phone "8 (777) 100-00-01" is normalized to +77771000001, the key under which the
        // factory stored the SMS. includeLink false keeps the link out of the text.
        await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/send-for-signing", new { patientPhone = "8 (777) 100-00-01", includeLink = false }));
        Assert.DoesNotContain("Ссылка", await api.LastSmsAsync("+77771000001"));
        Assert.Equal("pending_signature", (await Ok(await admin.GetAsync($"/api/contracts/{contract}"))).GetProperty("status").GetString());
        // The department is new to this test, so its pending count is exactly this one contract.
        Assert.Equal(1, (await Ok(await admin.GetAsync($"/api/dashboard/stats/{d.Dep}"))).GetProperty("contractsPending").GetInt32());

        await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/verify-otp-and-sign", new { otpCode = await api.LastSmsCodeAsync("+77771000001") }));
        Assert.Equal("signed", (await Ok(await admin.GetAsync($"/api/contracts/{contract}"))).GetProperty("status").GetString());
        Assert.Contains("простой электронной подписью (ПЭП)</strong><br>Подписант: Офисноеов Иван Иванович", await HtmlAsync(admin, contract));
        var docx = DocxText(await admin.GetByteArrayAsync($"/api/contracts/{contract}/docx"));
        Assert.Contains("Вид подписи: простая (ПЭП)", docx);
        // The DOCX stamp masks the phone down to its last four digits.
        Assert.Contains("СМС на номер ***0001", docx);
        Assert.Contains("ПЭП", PdfText(await admin.GetByteArrayAsync($"/api/contracts/{contract}/pdf")));

        // Шаблон лишь с местом подписи сотрудника: подпись пациента его не занимает
        var only = (await Ok(await admin.PostAsJsonAsync("/api/contracts", ContractBody(await ClientAsync(admin, "Одноместов"), d,
            await TemplateAsync(admin, d.Dep, "<p>Договор</p>{{Подпись.Сотрудника}}"), "2")))).GetProperty("id").GetInt32();
        await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{only}/send-for-signing", new { patientPhone = "+7 777 100-00-09", includeLink = false }));
        await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{only}/verify-otp-and-sign", new { otpCode = await api.LastSmsCodeAsync("+77771000009") }));
        // The patient's PEP does not take the employee's place, which still shows the empty КЭП
        // placeholder text.
        Assert.Contains("Место для подписи (КЭП)", await HtmlAsync(admin, only));
    }

    [Fact]
    public async Task Patient_signs_by_the_link_from_the_sms()
    {
        var (admin, _, newContract) = await SetupAsync("Ссылочное", "СС");
        var contract = await newContract("1");
        await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/send-for-signing", new { patientPhone = "+7 777 100-00-02" }));
        var sms = await api.LastSmsAsync("+77771000002");
        // The public token is everything after the last '/' of the link in the SMS.
        var token = sms[(sms.LastIndexOf('/') + 1)..];
        var code = await api.LastSmsCodeAsync("+77771000002");
        // A client without an Authorization header, as a patient opening the link would be.
        var anon = api.CreateClient();

        var page = await Ok(await anon.GetAsync($"/api/signings/public/{token}"));
        Assert.Equal(("Ссылочноеов Иван Иванович", "pending"), (page.GetProperty("clientFullName").GetString(), page.GetProperty("status").GetString()));
        // A wrong code answers 400 and the page stays pending; the right code moves the status to
        // "viewed", not "signed".
        Assert.Equal(HttpStatusCode.BadRequest, (await anon.PostAsJsonAsync($"/api/signings/public/{token}/verify", new { otpCode = "000000" })).StatusCode);
        await Ok(await anon.PostAsJsonAsync($"/api/signings/public/{token}/verify", new { otpCode = code }));
        Assert.Equal("viewed", (await Ok(await anon.GetAsync($"/api/signings/public/{token}"))).GetProperty("status").GetString());
        // Setting the contract back to draft and sending it again invalidates the old token, so
        // signing with the old code is refused as expired.
        await Ok(await admin.PatchAsJsonAsync($"/api/contracts/{contract}/status", new { status = "draft" })); // повторная отправка гасит открытую ссылку
        await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/send-for-signing", new { patientPhone = "+7 777 100-00-02" }));
        Assert.Contains("Ссылка истекла", await (await anon.PostAsJsonAsync($"/api/signings/public/{token}/sign", new { otpCode = code })).Content.ReadAsStringAsync());
        sms = await api.LastSmsAsync("+77771000002");
        (token, code) = (sms[(sms.LastIndexOf('/') + 1)..], await api.LastSmsCodeAsync("+77771000002"));
        await Ok(await anon.PostAsJsonAsync($"/api/signings/public/{token}/sign", new { otpCode = code }));

        Assert.Contains("Подписант: Ссылочноеов Иван Иванович", await HtmlAsync(admin, contract));
        Assert.Equal("signed", (await Ok(await anon.GetAsync($"/api/signings/public/{token}"))).GetProperty("status").GetString());
        Assert.Contains("уже подписан", await (await anon.PostAsJsonAsync($"/api/signings/public/{token}/sign", new { otpCode = code })).Content.ReadAsStringAsync());
        // A random token that was never issued answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync($"/api/signings/public/{Guid.NewGuid():N}")).StatusCode);
    }

    [Fact]
    public async Task Wrong_codes_are_counted_five_lock_the_signing_cancel_returns_the_contract_to_draft()
    {
        var (admin, _, newContract) = await SetupAsync("Блокное", "БЛ");
        var contract = await newContract("1");
        // "12345" is not accepted as a phone number, so sending answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/send-for-signing", new { patientPhone = "12345" })).StatusCode);
        await Ok(await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/send-for-signing", new { patientPhone = "+77771000003" }));
        var code = await api.LastSmsCodeAsync("+77771000003");
        var sms = await api.LastSmsAsync("+77771000003");
        var token = sms[(sms.LastIndexOf('/') + 1)..];

        // Four wrong codes through the office endpoint plus one through the public link give 5
        // failed attempts, so both paths count into the same total.
        for (var i = 0; i < 4; i++)
            Assert.Contains("Неверный код", await (await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/verify-otp-and-sign", new { otpCode = "000000" })).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await api.CreateClient().PostAsJsonAsync($"/api/signings/public/{token}/verify", new { otpCode = "000000" })).StatusCode);
        Assert.Equal(5, (await Ok(await admin.GetAsync($"/api/signings/contracts/{contract}/signing-status"))).GetProperty("failedAttempts").GetInt32());
        // Once locked, even the correct code is refused on both paths, and a new send is refused
        // too.
        Assert.Contains("Превышено количество попыток", await (await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/verify-otp-and-sign", new { otpCode = code })).Content.ReadAsStringAsync());
        Assert.Contains("Превышено количество попыток", await (await api.CreateClient().PostAsJsonAsync($"/api/signings/public/{token}/sign", new { otpCode = code })).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/send-for-signing", new { patientPhone = "+77771000003" })).StatusCode);

        // Cancelling returns the contract to draft and marks the signing expired, after which
        // there is no pending signing to verify.
        await Ok(await admin.PostAsync($"/api/signings/contracts/{contract}/cancel-signing", null));
        Assert.Equal("draft", (await Ok(await admin.GetAsync($"/api/contracts/{contract}"))).GetProperty("status").GetString());
        Assert.Equal("expired", (await Ok(await admin.GetAsync($"/api/signings/contracts/{contract}/signing-status"))).GetProperty("status").GetString());
        Assert.Contains("Нет ожидающего подписания", await (await admin.PostAsJsonAsync($"/api/signings/contracts/{contract}/verify-otp-and-sign", new { otpCode = code })).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Detached_kep_on_a_contract_and_a_route_sheet_is_checked_saved_listed_deleted()
    {
        var (admin, d, newContract) = await SetupAsync("Откреплённое", "ОТ");
        var contract = await newContract("1");
        using var cert = Certificate("Плагинов Пётр");
        using var trusted = new TrustedRoot(cert);
        var good = await Ok(await SaveKepAsync(admin, $"contract/{contract}", cert));
        Assert.True(good.GetProperty("verified").GetBoolean());
        // Bytes that are not CMS are still stored, with verified false, rather than refused.
        Assert.False((await Ok(await SaveKepAsync(admin, $"contract/{contract}", cert, _ => Convert.ToBase64String("не подпись"u8.ToArray())))).GetProperty("verified").GetBoolean());
        // A valid CMS over the bytes plus one trailing zero does not match the document and is
        // stored unverified.
        Assert.False((await Ok(await SaveKepAsync(admin, $"contract/{contract}", cert, b => Cms([.. b, 0], cert)))).GetProperty("verified").GetBoolean());
        // A hash that differs from the current document is refused outright, so this attempt is
        // not stored; the list below holds three entries.
        Assert.Contains("Документ изменился", await (await SaveKepAsync(admin, $"contract/{contract}", cert, hash: new string('0', 64))).Content.ReadAsStringAsync());
        // "order" is not an accepted entity type and answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/signatures/order/{contract}")).StatusCode);
        // A new role created without contract rights; a user in it is refused the contract's
        // signature list.
        await Ok(await admin.PostAsJsonAsync("/api/permissions", new { role = "kep_reader", label = "Без договоров" }));
        await Ok(await admin.PostAsJsonAsync("/api/users", new { username = "kep_reader", password = "secret1", role = "kep_reader", fullName = "ФИО", position = "Сотрудник", departmentId = d.Dep, phone = "+7 999 600-00-01" }));
        Assert.Equal(HttpStatusCode.Forbidden, (await (await api.LoginAsync("kep_reader", "secret1")).GetAsync($"/api/signatures/contract/{contract}")).StatusCode);

        var list = (await Ok(await admin.GetAsync($"/api/signatures/contract/{contract}"))).EnumerateArray().ToList();
        // Newest first: the two unverified signatures saved later come before the verified one.
        Assert.Equal([false, false, true], list.Select(s => s.GetProperty("verified").GetBoolean()));
        Assert.Equal(cert.Thumbprint, list[2].GetProperty("certificateThumbprint").GetString());
        await Ok(await admin.DeleteAsync($"/api/signatures/{good.GetProperty("id").GetInt32()}"));
        Assert.Equal(2, (await Ok(await admin.GetAsync($"/api/signatures/contract/{contract}"))).GetArrayLength());
        // Deleting the same id again answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/signatures/{good.GetProperty("id").GetInt32()}")).StatusCode);

        var sheet = await RouteSheetsTests.SheetAsync(admin, contract);
        var sheetData = await Ok(await admin.GetAsync($"/api/signatures/routesheet/{sheet}/data"));
        // The file name includes the contract number "1-ОТ", built from the number "1" and the
        // department code.
        Assert.Equal("Маршрутный_лист_1-ОТ.html", sheetData.GetProperty("fileName").GetString());
        using var other = Certificate("Листов Лев"); // подписано другим сертификатом, чем назван в запросе, и не доверенным
        Assert.False((await Ok(await SaveKepAsync(admin, $"routesheet/{sheet}", cert, b => Cms(b, other)))).GetProperty("verified").GetBoolean());
        var sheetSig = Assert.Single((await Ok(await admin.GetAsync($"/api/signatures/routesheet/{sheet}"))).EnumerateArray());
        // The stored thumbprint and subject come from the certificate inside the signature, not
        // from the one named in the request.
        Assert.Equal((other.Thumbprint, other.Subject), (sheetSig.GetProperty("certificateThumbprint").GetString(), sheetSig.GetProperty("certificateSubject").GetString()));
    }

    [Fact]
    public async Task Act_is_created_downloaded_signed_by_the_employee_and_the_patient_and_deleted()
    {
        var (admin, d, newContract) = await SetupAsync("Актовое", "АК");
        var contract = await newContract("1");
        var contractTpl = await TemplateAsync(admin, d.Dep, Html);
        var actTpl = await TemplateAsync(admin, d.Dep, "<p>Акт</p>", "act");
        await Ok(await admin.PostAsync($"/api/templates/{actTpl}/docx", Form(Docx("Акт № {{Договор.Номер}}", "{{Подпись.Сотрудника.ОтметкаКЭП}}", "{{Подпись.Пациента.ОтметкаЭП}}"), "a.docx")));
        // A template not of type "act" is refused for an act.
        Assert.Contains("не является шаблоном акта", await (await admin.PostAsJsonAsync("/api/acts", new { contractId = contract, templateId = contractTpl })).Content.ReadAsStringAsync());
        var act = (await Ok(await admin.PostAsJsonAsync("/api/acts", new { contractId = contract, templateId = actTpl }))).GetProperty("id").GetInt32();
        // A second act for the same contract answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/acts", new { contractId = contract, templateId = actTpl })).StatusCode);
        Assert.StartsWith("Акт № 1-АК", DocxText(await admin.GetByteArrayAsync($"/api/acts/{act}/download")));

        // Marking the act signed by the employee requires a saved KEP signature first.
        Assert.Contains("Сначала подпишите акт КЭП", await (await admin.PostAsync($"/api/acts/{act}/mark-employee-signed", null)).Content.ReadAsStringAsync());
        using var cert = Certificate("Актов Антон");
        using var trusted = new TrustedRoot(cert);
        Assert.True((await Ok(await SaveKepAsync(admin, $"act/{act}", cert))).GetProperty("verified").GetBoolean());
        await Ok(await admin.PostAsync($"/api/acts/{act}/mark-employee-signed", null));
        Assert.Contains("Сертификат № " + cert.SerialNumber, DocxText(await admin.GetByteArrayAsync($"/api/acts/{act}/download")));

        await Ok(await admin.PostAsJsonAsync($"/api/acts/{act}/send-for-signing", new { patientPhone = "+7 777 777-00-04" }));
        var code = await api.LastSmsCodeAsync("+77777770004");
        // A wrong code answers 400 here and is counted; it shows up as the otp_failed journal row
        // below.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/acts/{act}/verify-otp-and-sign", new { otpCode = "000000" })).StatusCode);
        await Ok(await admin.PostAsJsonAsync($"/api/acts/{act}/verify-otp-and-sign", new { otpCode = code }));
        var state = await Ok(await admin.GetAsync($"/api/acts/contract/{contract}"));
        Assert.Equal(("signed", true, "+77777770004"), (state.GetProperty("act").GetProperty("status").GetString(),
            state.GetProperty("hasEmployeeSigning").GetBoolean(), state.GetProperty("otp").GetProperty("patientPhone").GetString()));
        Assert.Contains("Вид подписи: простая (ПЭП)", DocxText(await admin.GetByteArrayAsync($"/api/acts/{act}/download")));
        var pep = (await Ok(await admin.GetAsync($"/api/signature-journal?entityType=act&entityId={act}&eventType=pep_signed"))).EnumerateArray().Single();
        // The file name is taken as relative to a "contracts" folder under the working directory.
        // A matching hash shows the signed file was not rewritten with stamps later.
        var signedFile = Path.Combine("contracts", pep.GetProperty("documentFileName").GetString()!); // подписанный файл не перезаписан штампами
        Assert.Equal(pep.GetProperty("documentHash").GetString(), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(signedFile))).ToLowerInvariant());

        var journal = (await Ok(await admin.GetAsync($"/api/signature-journal?entityType=act&entityId={act}&signatureType=PEP"))).EnumerateArray()
            .Select(e => (e.GetProperty("event").GetString(), e.GetProperty("patientPhoneMasked").GetString(), e.GetProperty("failedAttempts").GetInt32(), e.GetProperty("success").GetBoolean()));
        // Newest first, with the phone masked to the first five and last four characters; only the
        // failed event carries a nonzero attempt count.
        Assert.Equal([("pep_signed", "+7777***0004", 0, true), ("otp_failed", "+7777***0004", 1, false), ("otp_sent", "+7777***0004", 0, true)], journal);

        await Ok(await admin.DeleteAsync($"/api/acts/{act}"));
        Assert.Equal(JsonValueKind.Null, (await Ok(await admin.GetAsync($"/api/acts/contract/{contract}"))).GetProperty("act").ValueKind);
        // Deleting the act also removes its signatures and its download.
        Assert.Empty((await Ok(await admin.GetAsync($"/api/signatures/act/{act}"))).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/acts/{act}/download")).StatusCode);
    }

    [Fact]
    public async Task Signature_journal_lists_with_filters_counts_and_exports_csv()
    {
        var (admin, _, newContract) = await SetupAsync("Журнальное", "ЖР");
        var contract = await newContract("1");
        // Sums the counts of every stats row for the event, since an event can appear in several
        // rows.
        int Count(JsonElement stats, string ev) => stats.EnumerateArray().Where(s => s.GetProperty("event").GetString() == ev).Sum(s => s.GetProperty("count").GetInt32());
        // The journal is shared with the other tests, so the stats are compared as differences
        // from this snapshot.
        var before = await Ok(await admin.GetAsync("/api/signature-journal/stats"));
        using var cert = Certificate("Журналов Юрий");
        using var trusted = new TrustedRoot(cert);
        var saved = await Ok(await SaveKepAsync(admin, $"contract/{contract}", cert));
        // "AAAA" is stored as an unverified signature and still logs a kep_signed event.
        await Ok(await SaveKepAsync(admin, $"contract/{contract}", cert, _ => "AAAA"));
        await Ok(await admin.DeleteAsync($"/api/signatures/{saved.GetProperty("id").GetInt32()}"));

        // Three events exist (two kep_signed and one kep_deleted). With limit 2 on page 1 the
        // header still reports 3, while the body holds the two newest.
        var all = await admin.GetAsync($"/api/signature-journal?entityType=contract&entityId={contract}&limit=2&page=1");
        Assert.Equal("3", all.Headers.GetValues("X-Total-Count").Single());
        var rows = (await Ok(all)).EnumerateArray().ToList();
        Assert.Equal(["kep_deleted", "kep_signed"], rows.Select(r => r.GetProperty("event").GetString()));
        // The journal records the acting user's username and the role the signer acted in.
        Assert.Equal(("root", "operator"), (rows[0].GetProperty("actorUsername").GetString(), rows[0].GetProperty("signerRole").GetString()));
        var signed = (await Ok(await admin.GetAsync($"/api/signature-journal?eventType=kep_signed&entityId={contract}&entityType=contract"))).EnumerateArray();
        // Newest first: the unverified "AAAA" signature, then the verified one, which stays logged
        // after its deletion.
        Assert.Equal([false, true], signed.Select(r => r.GetProperty("cryptoVerified").GetBoolean()));
        // A cutoff date before any of these events yields no rows.
        Assert.Empty((await Ok(await admin.GetAsync($"/api/signature-journal?entityId={contract}&entityType=contract&dateTo=2020-01-01"))).EnumerateArray());

        var after = await Ok(await admin.GetAsync("/api/signature-journal/stats"));
        Assert.Equal((Count(before, "kep_signed") + 2, Count(before, "kep_deleted") + 1), (Count(after, "kep_signed"), Count(after, "kep_deleted")));

        var csv = await admin.GetAsync($"/api/signature-journal/export?entityType=contract&entityId={contract}&eventType=kep_signed");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        // TrimEnd drops the final newline, so the header and the two kep_signed rows give exactly
        // 3 lines.
        var lines = (await csv.Content.ReadAsStringAsync()).TrimEnd().Split('\n');
        // The export starts with a UTF-8 byte order mark and uses semicolons as separators.
        Assert.StartsWith("\uFEFFID;Тип подписи;Событие", lines[0]);
        Assert.Equal(3, lines.Length);
        Assert.Contains($";KEP;kep_signed;contract;{contract};;", lines[2]);
    }
}
