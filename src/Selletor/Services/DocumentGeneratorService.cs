/*
 * Builds printable contract, act, consent and medical-card documents for a client by filling DOCX
 * templates with a flat dictionary model, plus an act-correction document assembled as HTML and
 * passed to the conversion service. Each public Generate method derives a template file name from
 * a paid or social prefix, a department key and a document suffix, builds a model, then hands both
 * to RenderAsync. RenderAsync loads the template bytes, binds the model and returns the processed
 * DOCX. Contract-type and contract-item lookups that the passed entities lack run in a short-lived
 * DI scope with its own SelletorDbContext, so the service keeps no context between calls. Most
 * model keys appear twice, once in English snake case and once in Russian, with the same value, so
 * a template may use either spelling.
 */
using System.Globalization;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Ixdezo.Api.Selletor.Services
{
    /// <summary>
    /// Генератор документов на основе DOCX-шаблонов и DocxTemplater.
    /// </summary>
    public class DocumentGeneratorService
    {
        /// <summary>
        /// Used to open a fresh scope for each lookup, so every query gets its own
        /// SelletorDbContext instead of one held by this service.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Source of template bytes by file name; RenderAsync is its only caller in this class.
        /// </summary>
        private readonly TemplateDocxService _templateDocx;
        /// <summary>
        /// Used only by GenerateActCorrection, which builds its own HTML instead of using a
        /// template.
        /// </summary>
        private readonly IxdezoConversionService _conv;

        public DocumentGeneratorService(
            IServiceScopeFactory scopeFactory,
            TemplateDocxService templateDocx,
            IxdezoConversionService conv)
        {
            _scopeFactory = scopeFactory;
            _templateDocx = templateDocx;
            _conv = conv;
        }

        /// <summary>
        /// Maps a department to the middle part of a template name. A null department or any prefix
        /// other than "ДР" and "МС" gives "adults". The children flag only matters for "МС", for
        /// example a children's contract in an "МС" department yields "mobile-children", while "ДР"
        /// gives "children" regardless of the flag.
        /// </summary>
        private static string GetDeptKey(Models.Department? dept, bool isForChildren = false)
        {
            if (dept == null) return "adults";
            return dept.NumberPrefix switch
            {
                "ДР" => "children",
                "МС" => isForChildren ? "mobile-children" : "mobile-adults",
                _ => "adults"
            };
        }

        /// <summary>
        /// Only the paid/social split is encoded here; the department key and document suffix are
        /// appended by the callers, e.g. "social-contract-" + "adults" + "-contract.html".
        /// </summary>
        private static string GetTemplatePrefix(bool isSocial) => isSocial ? "social-contract-" : "paid-contract-";

        /// <summary>
        /// Признак детского договора: договор привязан к ContractType с IsForChildren.
        /// </summary>
        private bool ResolveIsForChildren(Models.Contract contract)
        {
            // A loaded navigation property that says true settles the answer without touching the
            // database.
            if (contract.ContractTypeNav?.IsForChildren == true)
                return true;

            // With no contract type id there is nothing to look up, so the contract counts as
            // adult.
            if (!contract.ContractTypeId.HasValue)
                return false;

            // Reached when the navigation is not loaded or is loaded with false. The query
            // projects to bool? so that a missing row gives null from FirstOrDefault, and the
            // comparison with true turns that into false.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.SelletorDbContext>();
            return db.ContractTypes
                .Where(x => x.Id == contract.ContractTypeId.Value)
                .Select(x => (bool?)x.IsForChildren)
                .FirstOrDefault() == true;
        }

        /// <summary>
        /// Template name is prefix + department key + "-contract.html". Contract items and the
        /// act-item fallback both go to BuildContractModel, which decides which list fills the
        /// contract table and which fills the act table.
        /// </summary>
        public async Task<byte[]> GenerateContract(
            Models.Contract contract,
            Models.Client client,
            Models.Signer? signer,
            Models.Department? dept,
            List<Models.ContractItem>? items,
            List<Models.ActItem>? actItemsFallback = null,
            bool isSocial = false,
            CancellationToken ct = default)
        {
            // The children flag must be resolved before GetDeptKey, since it selects between the
            // two mobile templates.
            var isForChildren = ResolveIsForChildren(contract);
            var deptKey = GetDeptKey(dept, isForChildren);
            var prefix = GetTemplatePrefix(isSocial);
            var model = BuildContractModel(contract, client, signer, dept, items, actItemsFallback);
            return await RenderAsync(prefix + deptKey + "-contract.html", model, ct);
        }

        public async Task<byte[]> GenerateAct(
            Models.Contract contract,
            Models.WorkCompletionAct act,
            Models.Client client,
            Models.Signer? signer,
            Models.Department? dept,
            List<Models.ActItem> actItems,
            bool isSocial = false,
            CancellationToken ct = default)
        {
            var isForChildren = ResolveIsForChildren(contract);
            var deptKey = GetDeptKey(dept, isForChildren);
            var prefix = GetTemplatePrefix(isSocial);

            // Items already attached to the contract are preferred; only a null or empty
            // collection triggers a database read of ContractItems by contract id, so an act still
            // shows the contract's services when the caller did not include them.
            var contractItems = contract.Items?.ToList();
            if (contractItems == null || contractItems.Count == 0)
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.SelletorDbContext>();
                contractItems = db.ContractItems
                    .Where(x => x.ContractId == contract.Id)
                    .ToList();
            }

            // Passing the act makes BuildContractModel use its closing date for the act end date
            // and the service start date for the act start date.
            var model = BuildContractModel(contract, client, signer, dept, contractItems, actItems, act);
            model["act_number"] = act.ActNumber ?? "";
            // The closing date wins over the act date when set; the same value is written under
            // both the English and Russian keys so either template spelling resolves.
            model["act_date"] = (act.ClosingDate ?? act.ActDate).ToString("dd.MM.yyyy");
            model["Номер_акта"] = act.ActNumber ?? "";
            model["Дата_акта"] = (act.ClosingDate ?? act.ActDate).ToString("dd.MM.yyyy");
            return await RenderAsync(prefix + deptKey + "-act.html", model, ct);
        }

        /// <summary>
        /// No item lists are passed, so the model's service tables are empty and both totals render
        /// as "0.00"; these templates rely on the party and date fields only.
        /// </summary>
        public async Task<byte[]> GenerateConsents(
            Models.Contract contract,
            Models.Client client,
            Models.Signer? signer,
            Models.Department? dept,
            bool isSocial = false,
            CancellationToken ct = default)
        {
            var isForChildren = ResolveIsForChildren(contract);
            var deptKey = GetDeptKey(dept, isForChildren);
            var prefix = GetTemplatePrefix(isSocial);
            var model = BuildContractModel(contract, client, signer, dept);
            return await RenderAsync(prefix + deptKey + "-consents.html", model, ct);
        }

        /// <summary>
        /// This method and the four below share one shape: a fixed paid-contract template name and
        /// a model built from the client alone, with no contract, signer or department, so the
        /// department key never enters the name.
        /// </summary>
        public async Task<byte[]> GenerateConsent(Models.Client client, CancellationToken ct = default)
        {
            return await RenderAsync("paid-contract-consent.html", BuildClientModel(client), ct);
        }

        public async Task<byte[]> GenerateIds(Models.Client client, CancellationToken ct = default)
        {
            return await RenderAsync("paid-contract-ids.html", BuildClientModel(client), ct);
        }

        public async Task<byte[]> GenerateIds2(Models.Client client, CancellationToken ct = default)
        {
            return await RenderAsync("paid-contract-ids2.html", BuildClientModel(client), ct);
        }

        public async Task<byte[]> GeneratePhotoVideo(Models.Client client, CancellationToken ct = default)
        {
            return await RenderAsync("paid-contract-photo-video.html", BuildClientModel(client), ct);
        }

        public async Task<byte[]> GenerateEsign(Models.Client client, CancellationToken ct = default)
        {
            return await RenderAsync("paid-contract-esign.html", BuildClientModel(client), ct);
        }

        /// <summary>
        /// Uses the department key like the contract documents but always the paid prefix, since
        /// there is no social flag here, and its own slimmer model from BuildMedCardModel.
        /// </summary>
        public async Task<byte[]> GenerateMedCard(
            Models.Contract contract,
            Models.Client client,
            Models.Signer? signer,
            Models.Department? dept,
            CancellationToken ct = default)
        {
            var isForChildren = ResolveIsForChildren(contract);
            var deptKey = GetDeptKey(dept, isForChildren);
            var model = BuildMedCardModel(contract, client);
            return await RenderAsync("paid-contract-" + deptKey + "-medcard.html", model, ct);
        }

        /// <summary>
        /// Produces the correction document without any DOCX template: an HTML page is built in
        /// code and converted. Text fields pass through HtmlEncode, while numbers are written
        /// directly in F2 format.
        /// </summary>
        public async Task<byte[]> GenerateActCorrection(
            Models.Contract contract,
            Models.WorkCompletionAct act,
            Models.ActCorrection correction,
            Models.Client client,
            CancellationToken ct = default)
        {
            // Rows are sorted by service name before numbering, so the row number is the position
            // after sorting and starts at 1. An empty item list leaves an empty table body.
            var rowsHtml = string.Join("", correction.Items
                .OrderBy(x => x.ServiceName)
                .Select((it, idx) =>
                    $@"<tr>
  <td>{idx + 1}</td>
  <td>{HtmlEncode(it.ServiceName)}</td>
  <td>{it.PaidQuantity}</td>
  <td>{it.ActualQuantity}</td>
  <td>{it.ReturnQuantity}</td>
  <td>{it.UnitPrice:F2}</td>
  <td>{it.RefundAmount:F2}</td>
</tr>"));

            // Falls back to joining last, first and middle name when FullName is blank; Trim
            // removes the outer spaces when the first or last part is missing.
            var customerName = string.IsNullOrWhiteSpace(client.FullName)
                ? $"{client.LastName} {client.FirstName} {client.MiddleName}".Trim()
                : client.FullName;

            // Verbatim interpolated string: CSS braces are doubled to stay literal, and the Notes
            // paragraph appears only when Notes has non-whitespace text. The closing date falls
            // back to the correction date.
            var html = $@"<!DOCTYPE html>
<html>
<head>
  <meta charset=""utf-8"" />
  <style>
    @page {{ size: A4; margin: 15mm 18mm 12mm 18mm; }}
    body {{ font-family: ""Times New Roman"", serif; font-size: 12pt; line-height: 1.25; color: #000; }}
    h1 {{ font-size: 14pt; text-align: center; margin: 0 0 10px; }}
    p {{ margin: 0 0 8px; text-align: justify; }}
    table {{ width: 100%; border-collapse: collapse; margin-top: 10px; }}
    th, td {{ border: 1px solid #000; padding: 4px 6px; font-size: 10pt; vertical-align: top; }}
    th {{ text-align: center; }}
    .meta {{ margin-bottom: 10px; }}
    .sign {{ margin-top: 24px; }}
  </style>
</head>
<body>
  <h1>Корректировка акта оказанных услуг</h1>
  <p class=""meta"">Договор № {HtmlEncode(contract.ContractNumber)} от {contract.ContractDate:dd.MM.yyyy}</p>
  <p class=""meta"">Акт № {HtmlEncode(act.ActNumber)} от {act.ActDate:dd.MM.yyyy}</p>
  <p class=""meta"">Корректировка № {HtmlEncode(correction.CorrectionNumber)} от {correction.CorrectionDate:dd.MM.yyyy}</p>
  <p>Пациент: <strong>{HtmlEncode(customerName)}</strong>.</p>
  <p>Причина корректировки: <strong>{HtmlEncode(correction.Reason)}</strong>.</p>
  <p>Дата фактического закрытия: <strong>{(correction.ClosingDate ?? correction.CorrectionDate):dd.MM.yyyy}</strong>.</p>
  {(string.IsNullOrWhiteSpace(correction.Notes) ? "" : "<p>Примечание: " + HtmlEncode(correction.Notes) + "</p>")}
  <table>
    <thead>
      <tr>
        <th>№</th>
        <th>Услуга</th>
        <th>Оплачено</th>
        <th>Факт</th>
        <th>Возврат</th>
        <th>Цена</th>
        <th>Сумма возврата</th>
      </tr>
    </thead>
    <tbody>
      {rowsHtml}
    </tbody>
  </table>
  <p style=""margin-top: 12px;""><strong>Сумма акта до корректировки:</strong> {correction.OriginalTotalAmount:F2} руб.</p>
  <p><strong>Сумма акта после корректировки:</strong> {correction.CorrectedTotalAmount:F2} руб.</p>
  <p><strong>Сумма к возврату:</strong> {correction.RefundAmount:F2} руб.</p>
  <p class=""sign"">Ответственный сотрудник: _____________________</p>
</body>
</html>";

            // The HTML is encoded as UTF-8 to match the meta charset in the page before being
            // passed with "html" and "docx" as the format arguments.
            return await _conv.ConvertAsync(System.Text.Encoding.UTF8.GetBytes(html), "html", "docx", ct);
        }

        // ──── Рендер DOCX-шаблона через DocxTemplater ────

        private async Task<byte[]> RenderAsync(string templateFileName, IDictionary<string, object> model, CancellationToken ct)
        {
            // Template bytes are copied into a writable stream; Position must be reset after
            // Write, which leaves it at the end, or the templater would read nothing.
            var templateBytes = await _templateDocx.GetTemplateDocxAsync(templateFileName, ct);
            using var templateStream = new MemoryStream();
            templateStream.Write(templateBytes, 0, templateBytes.Length);
            templateStream.Position = 0;
            // Russian culture is set for the templater's own formatting, missing bindings are set
            // to be skipped with their content removed, and line breaks around tags are ignored.
            var processSettings = new DocxTemplater.ProcessSettings
            {
                Culture = Ru,
                BindingErrorHandling = DocxTemplater.BindingErrorHandling.SkipBindingAndRemoveContent,
                IgnoreLineBreaksAroundTags = true
            };
            using var template = new DocxTemplater.DocxTemplate(templateStream, processSettings);
            // The whole dictionary is bound under the single name "m", so template tags address
            // model keys through that name.
            template.BindModel("m", model);
            var processedStream = template.Process();
            // The processed stream is rewound before copying, so the copy includes the full
            // document.
            processedStream.Position = 0;

            using var docxOutput = new MemoryStream();
            processedStream.CopyTo(docxOutput);
            // Every rendered template passes through SignatureStamps.HideMarkers before being
            // returned; GenerateActCorrection does not take this path.
            return SignatureStamps.HideMarkers(docxOutput.ToArray());
        }

        /// <summary>
        /// Static initialisation completes before any instance exists, so declaring it below
        /// RenderAsync does not affect its use there.
        /// </summary>
        private static readonly CultureInfo Ru = new CultureInfo("ru-RU");

        /// <summary>
        /// Null is mapped to an empty string first, so a missing value renders as empty text in the
        /// HTML.
        /// </summary>
        internal static string HtmlEncode(string? value)
        {
            return System.Net.WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// One table row for the service lists. Idx is a 1-based position assigned by
        /// BuildContractModel, and Price and Sum are preformatted strings, so the template prints
        /// them as is.
        /// </summary>
        public class ServiceRow
        {
            public int Idx { get; set; }
            public string Name { get; set; } = "";
            public string Price { get; set; } = "";
            public int Qty { get; set; }
            public string Sum { get; set; } = "";
            /// <summary>
            /// Read-only Russian aliases return the same values as the English properties, so a row
            /// template can use either set of names.
            /// </summary>
            public int Номер => Idx;
            public string Наименование => Name;
            public string Цена => Price;
            public int Количество => Qty;
            public string Сумма => Sum;
        }

        /// <summary>
        /// Produces the shared model for contract, act and consent templates. It decides who the
        /// customer is (guardian or the client), fills the two service tables, formats dates as
        /// dd.MM.yyyy, and picks a compact layout when enough fields are long. Every string value
        /// is non-null.
        /// </summary>
        private Dictionary<string, object> BuildContractModel(
            Models.Contract c,
            Models.Client cl,
            Models.Signer? s,
            Models.Department? d,
            List<Models.ContractItem>? contractItems = null,
            List<Models.ActItem>? actItems = null,
            Models.WorkCompletionAct? act = null)
        {
            var services = new List<ServiceRow>();
            decimal total = 0;

            // Row sums are Quantity × UnitPrice, e.g. 3 × 150.50 gives "451.50". The "F2" format
            // uses the current thread culture, not the Ru culture used by RenderAsync.
            if (contractItems != null && contractItems.Count > 0)
            {
                var idx = 0;
                foreach (var contractItem in contractItems)
                {
                    idx++;
                    services.Add(new ServiceRow
                    {
                        Idx = idx,
                        Name = contractItem.ServiceName,
                        Price = contractItem.UnitPrice.ToString("F2"),
                        Qty = contractItem.Quantity,
                        Sum = (contractItem.Quantity * contractItem.UnitPrice).ToString("F2")
                    });
                }
                // The total is summed from the decimals, not from the rounded strings, so it can
                // differ from adding the displayed row sums.
                total = contractItems.Sum(i => i.Quantity * i.UnitPrice);
            }

            var actServices = new List<ServiceRow>();
            decimal actTotal = 0;
            if (actItems != null && actItems.Count > 0)
            {
                var idx = 0;
                foreach (var actItem in actItems)
                {
                    idx++;
                    // A positive discount shows original price, percent and final price, e.g. 200,
                    // 10 and 180 give "200.00 (-10%) = 180.00". A null or zero discount shows only
                    // the final price, and the row sum always uses the final UnitPrice.
                    var priceDisplay = actItem.DiscountPercentage is > 0
                        ? $"{actItem.OriginalUnitPrice:F2} (-{actItem.DiscountPercentage:0}%) = {actItem.UnitPrice:F2}"
                        : $"{actItem.UnitPrice:F2}";
                    actServices.Add(new ServiceRow
                    {
                        Idx = idx,
                        Name = actItem.ServiceName,
                        Price = priceDisplay,
                        Qty = actItem.Quantity,
                        Sum = (actItem.Quantity * actItem.UnitPrice).ToString("F2")
                    });
                }
                actTotal = actItems.Sum(i => i.Quantity * i.UnitPrice);
            }
            else if (services.Count > 0)
            {
                // With no act items, the act table reuses the contract rows; this is the same list
                // object, not a copy.
                actServices = services;
                actTotal = total;
            }
            // The reverse fallback lets a contract or act with no contract items still show a
            // contract table built from act items. When both lists are empty, both tables stay
            // empty and both totals are zero.
            if (services.Count == 0 && actServices.Count > 0)
            {
                services = actServices;
                total = actTotal;
            }

            // Text about whose interests the customer acts in; the incapacitated and limited cases
            // embed the client's full name, and an unlisted status is treated as capable.
            var authorityRole = cl.LegalCapacityStatus switch
            {
                Models.LegalCapacityStatus.Capable => "в своих интересах",
                Models.LegalCapacityStatus.Incapacitated => "в интересах недееспособного " + cl.FullName,
                Models.LegalCapacityStatus.LimitedCapacity => "в интересах " + cl.FullName,
                _ => "в своих интересах",
            };

            // A non-blank guardian name alone switches every customer field to the guardian's
            // data; the patient fields always stay the client's.
            var hasGuardian = !string.IsNullOrWhiteSpace(cl.GuardianFullName);

            var customerName = hasGuardian ? cl.GuardianFullName! : cl.FullName;
            var patientName = cl.FullName;
            var customerPassportSeries = hasGuardian ? (cl.GuardianPassportSeries ?? "") : (cl.PassportSeries ?? "");
            var customerPassportNumber = hasGuardian ? (cl.GuardianPassportNumber ?? "") : (cl.PassportNumber ?? "");
            var customerPassportIssuedBy = hasGuardian ? (cl.GuardianPassportIssuedBy ?? "") : (cl.PassportIssuedBy ?? "");
            var customerPassportDate = hasGuardian ? cl.GuardianPassportIssueDate : cl.PassportIssueDate;
            var customerBirthDate = hasGuardian ? cl.GuardianDateOfBirth : cl.DateOfBirth;
            // Only address and phone fall back to the client's own value when the guardian's is
            // null; passport fields and the birth date do not fall back.
            var customerAddress = hasGuardian ? (cl.GuardianAddress ?? cl.Address ?? "") : (cl.Address ?? "");
            var customerPhone = hasGuardian ? (cl.GuardianPhone ?? cl.Phone ?? "") : (cl.Phone ?? "");
            var customerSubdivCode = hasGuardian ? (cl.GuardianPassportSubdivisionCode ?? "") : (cl.PassportSubdivisionCode ?? "");

            var contractDateS = c.ContractDate.ToString("dd.MM.yyyy");
            // Local current date, used as the consent date, so regenerating a document later
            // changes that field.
            var todayS = DateTime.Now.ToString("dd.MM.yyyy");
            var startS = c.ServiceStartDate?.ToString("dd.MM.yyyy") ?? contractDateS;
            // A missing end date defaults to exactly one year after the contract date; a missing
            // start date defaults to the contract date.
            var endS = c.ServiceEndDate?.ToString("dd.MM.yyyy") ?? c.ContractDate.AddYears(1).ToString("dd.MM.yyyy");

            var actEndDate = c.ServiceEndDate ?? c.ContractDate.AddYears(1);
            // The act end date prefers the act's closing date, then the service end date, then
            // contract date plus one year.
            var actEndS = (act?.ClosingDate ?? actEndDate).ToString("dd.MM.yyyy");
            var actStartS = startS;

            // Builds the signer's authority reference from whichever parts exist, e.g. number "12"
            // with a date gives "№ 12 от" followed by the date. With neither part, or no signer,
            // it stays empty.
            var authorityParts = "";
            if (!string.IsNullOrWhiteSpace(s?.AuthorityNumber) && s?.AuthorityDate != null)
                authorityParts = $"№ {s.AuthorityNumber} от {s.AuthorityDate:dd.MM.yyyy}";
            else if (!string.IsNullOrWhiteSpace(s?.AuthorityNumber))
                authorityParts = $"№ {s.AuthorityNumber}";
            else if (s?.AuthorityDate != null)
                authorityParts = $"от {s.AuthorityDate:dd.MM.yyyy}";

            var layoutClass = "";
            {
                // Counts fields over fixed length limits: name 35, patient name 35, address 60,
                // issuer 70, authority 25. For example, a 40-character customer name and a
                // 65-character address make two, which selects "compact"; one long field keeps the
                // default empty class.
                var longFields = 0;
                if (customerName?.Length > 35) longFields++;
                if (patientName?.Length > 35) longFields++;
                if (customerAddress?.Length > 60) longFields++;
                if (customerPassportIssuedBy?.Length > 70) longFields++;
                if (authorityParts.Length > 25) longFields++;
                if (longFields >= 2) layoutClass = "compact";
            }

            // English and Russian keys carry identical values. act_start_date is the service start
            // only when an act is passed, and the contract date otherwise. The stamp keys hold
            // literal marker strings rather than data. Boolean keys drive conditional blocks for
            // representative versus self and for presence of a phone.
            return new Dictionary<string, object>
            {
                ["contract_date"] = contractDateS ?? "",
                ["contract_number"] = c.ContractNumber ?? "",
                ["customer_full_name"] = customerName ?? "",
                ["customer_birth_date"] = customerBirthDate?.ToString("dd.MM.yyyy") ?? "",
                ["customer_passport_series"] = customerPassportSeries ?? "",
                ["customer_passport_number"] = customerPassportNumber ?? "",
                ["customer_passport_issued_by"] = customerPassportIssuedBy ?? "",
                ["customer_passport_date"] = customerPassportDate?.ToString("dd.MM.yyyy") ?? "",
                ["customer_address"] = customerAddress ?? "",
                ["customer_phone"] = customerPhone ?? "",
                ["customer_subdivision_code"] = customerSubdivCode ?? "",
                ["customer_capacity"] = authorityRole ?? "",
                ["customer_signature_line"] = customerName ?? "",
                ["customer_snils"] = cl.Snils ?? "",

                ["patient_full_name"] = patientName ?? "",
                ["patient_birth_date"] = cl.DateOfBirth?.ToString("dd.MM.yyyy") ?? "",
                ["patient_birth_cert_series"] = cl.BirthCertificateSeries ?? "",
                ["patient_birth_cert_number"] = cl.BirthCertificateNumber ?? "",
                ["patient_birth_cert_issuer"] = cl.BirthCertificateIssuedBy ?? "",
                ["patient_birth_cert_date"] = cl.BirthCertificateIssueDate?.ToString("dd.MM.yyyy") ?? "",

                ["executor_signer_name_genitive"] = s?.FullName ?? "",
                ["executor_signer_basis"] = authorityParts ?? "",
                ["executor_signer_short"] = s?.FullName ?? "",

                ["service_start_date"] = startS ?? "",
                ["service_end_date"] = endS ?? "",
                ["layout_class"] = layoutClass ?? "",

                ["total_amount"] = total.ToString("F2"),
                ["act_total_amount"] = actTotal.ToString("F2"),
                ["act_start_date"] = act != null ? actStartS : contractDateS ?? "",
                ["act_end_date"] = actEndS ?? "",

                ["consent_date"] = todayS ?? "",
                ["guardian_relation"] = cl.GuardianRelation ?? "",

                ["kep_stamp"] = "[[ОТМЕТКА_КЭП]]",
                ["pep_stamp"] = "[[ОТМЕТКА_ПЭП]]",

                ["ФИО_заказчика"] = customerName ?? "",
                ["Дата_рождения_заказчика"] = customerBirthDate?.ToString("dd.MM.yyyy") ?? "",
                ["Паспорт_серия"] = customerPassportSeries ?? "",
                ["Паспорт_номер"] = customerPassportNumber ?? "",
                ["Паспорт_кем_выдан"] = customerPassportIssuedBy ?? "",
                ["Паспорт_дата_выдачи"] = customerPassportDate?.ToString("dd.MM.yyyy") ?? "",
                ["Паспорт_код_подразделения"] = customerSubdivCode ?? "",
                ["Адрес"] = customerAddress ?? "",
                ["Телефон"] = customerPhone ?? "",
                ["СНИЛС"] = cl.Snils ?? "",
                ["Дееспособность"] = authorityRole ?? "",
                ["Подпись_заказчика"] = customerName ?? "",

                ["ФИО_пациента"] = patientName ?? "",
                ["Дата_рождения_пациента"] = cl.DateOfBirth?.ToString("dd.MM.yyyy") ?? "",
                ["Свидетельство_серия"] = cl.BirthCertificateSeries ?? "",
                ["Свидетельство_номер"] = cl.BirthCertificateNumber ?? "",
                ["Свидетельство_кем_выдано"] = cl.BirthCertificateIssuedBy ?? "",
                ["Свидетельство_дата"] = cl.BirthCertificateIssueDate?.ToString("dd.MM.yyyy") ?? "",

                ["Номер_договора"] = c.ContractNumber ?? "",
                ["Дата_договора"] = contractDateS ?? "",
                ["Дата_начала_услуг"] = startS ?? "",
                ["Дата_окончания_услуг"] = endS ?? "",
                ["Сумма_договора"] = total.ToString("F2"),
                ["Сумма_акта"] = actTotal.ToString("F2"),
                ["Дата_начала_акта"] = act != null ? actStartS : contractDateS ?? "",
                ["Дата_окончания_акта"] = actEndS ?? "",

                ["Подписант_ФИО"] = s?.FullName ?? "",
                ["Подписант_основание"] = authorityParts ?? "",
                ["Подписант_кратко"] = s?.FullName ?? "",
                ["Дата_согласия"] = todayS ?? "",
                ["Основание_представителя"] = cl.GuardianRelation ?? "",
                ["Отметка_КЭП"] = "[[ОТМЕТКА_КЭП]]",
                ["Отметка_ПЭП"] = "[[ОТМЕТКА_ПЭП]]",

                ["Services"] = services,
                ["ActServices"] = actServices,
                ["Услуги"] = services,
                ["Услуги_акта"] = actServices,

                ["IsRepresentative"] = hasGuardian,
                ["IsSelf"] = !hasGuardian,
                ["HasCustomerPhone"] = !string.IsNullOrWhiteSpace(customerPhone),
                ["Представитель"] = hasGuardian,
                ["Лично"] = !hasGuardian,
                ["Есть_телефон"] = !string.IsNullOrWhiteSpace(customerPhone),
            };
        }

        /// <summary>
        /// Model for client-only consent documents. It applies the same guardian-versus-client
        /// choice and fallbacks as BuildContractModel but has no contract, so both the consent and
        /// contract date keys are set to today's date.
        /// </summary>
        private Dictionary<string, object> BuildClientModel(Models.Client cl)
        {
            var todayS = DateTime.Now.ToString("dd.MM.yyyy");
            // A non-blank guardian name switches the customer fields to the guardian; again only
            // address and phone fall back to the client's own values when the guardian's are null.
            var hasGuardian = !string.IsNullOrWhiteSpace(cl.GuardianFullName);

            var customerName = hasGuardian ? cl.GuardianFullName! : cl.FullName;
            var customerPassportSeries = hasGuardian ? (cl.GuardianPassportSeries ?? "") : (cl.PassportSeries ?? "");
            var customerPassportNumber = hasGuardian ? (cl.GuardianPassportNumber ?? "") : (cl.PassportNumber ?? "");
            var customerPassportIssuedBy = hasGuardian ? (cl.GuardianPassportIssuedBy ?? "") : (cl.PassportIssuedBy ?? "");
            var customerPassportDate = hasGuardian ? cl.GuardianPassportIssueDate : cl.PassportIssueDate;
            var customerBirthDate = hasGuardian ? cl.GuardianDateOfBirth : cl.DateOfBirth;
            var customerAddress = hasGuardian ? (cl.GuardianAddress ?? cl.Address ?? "") : (cl.Address ?? "");
            var customerPhone = hasGuardian ? (cl.GuardianPhone ?? cl.Phone ?? "") : (cl.Phone ?? "");
            var customerSubdivCode = hasGuardian ? (cl.GuardianPassportSubdivisionCode ?? "") : (cl.PassportSubdivisionCode ?? "");

            return new Dictionary<string, object>
            {
                ["customer_full_name"] = customerName ?? "",
                ["customer_birth_date"] = customerBirthDate?.ToString("dd.MM.yyyy") ?? "",
                ["customer_passport_series"] = customerPassportSeries ?? "",
                ["customer_passport_number"] = customerPassportNumber ?? "",
                ["customer_passport_issued_by"] = customerPassportIssuedBy ?? "",
                ["customer_passport_date"] = customerPassportDate?.ToString("dd.MM.yyyy") ?? "",
                ["customer_address"] = customerAddress ?? "",
                ["customer_phone"] = customerPhone ?? "",
                ["customer_subdivision_code"] = customerSubdivCode ?? "",
                ["customer_snils"] = cl.Snils ?? "",
                ["patient_full_name"] = cl.FullName ?? "",
                ["patient_birth_date"] = cl.DateOfBirth?.ToString("dd.MM.yyyy") ?? "",
                ["patient_birth_cert_series"] = cl.BirthCertificateSeries ?? "",
                ["patient_birth_cert_number"] = cl.BirthCertificateNumber ?? "",
                ["patient_birth_cert_issuer"] = cl.BirthCertificateIssuedBy ?? "",
                ["patient_birth_cert_date"] = cl.BirthCertificateIssueDate?.ToString("dd.MM.yyyy") ?? "",
                ["guardian_relation"] = cl.GuardianRelation ?? "",
                ["consent_date"] = todayS ?? "",
                ["contract_date"] = todayS ?? "",

                ["IsRepresentative"] = hasGuardian,
                ["IsSelf"] = !hasGuardian,

                ["ФИО_заказчика"] = customerName ?? "",
                ["Дата_рождения_заказчика"] = customerBirthDate?.ToString("dd.MM.yyyy") ?? "",
                ["Паспорт_серия"] = customerPassportSeries ?? "",
                ["Паспорт_номер"] = customerPassportNumber ?? "",
                ["Паспорт_кем_выдан"] = customerPassportIssuedBy ?? "",
                ["Паспорт_дата_выдачи"] = customerPassportDate?.ToString("dd.MM.yyyy") ?? "",
                ["Паспорт_код_подразделения"] = customerSubdivCode ?? "",
                ["Адрес"] = customerAddress ?? "",
                ["Телефон"] = customerPhone ?? "",
                ["СНИЛС"] = cl.Snils ?? "",
                ["ФИО_пациента"] = cl.FullName ?? "",
                ["Дата_рождения_пациента"] = cl.DateOfBirth?.ToString("dd.MM.yyyy") ?? "",
                ["Свидетельство_серия"] = cl.BirthCertificateSeries ?? "",
                ["Свидетельство_номер"] = cl.BirthCertificateNumber ?? "",
                ["Свидетельство_кем_выдано"] = cl.BirthCertificateIssuedBy ?? "",
                ["Свидетельство_дата"] = cl.BirthCertificateIssueDate?.ToString("dd.MM.yyyy") ?? "",
                ["Основание_представителя"] = cl.GuardianRelation ?? "",
                ["Дата_согласия"] = todayS ?? "",
                ["Дата_договора"] = todayS ?? "",
                ["Представитель"] = hasGuardian,
                ["Лично"] = !hasGuardian,
            };
        }

        /// <summary>
        /// Slim model for the medical-card template: contract number and date, patient data, the
        /// customer's contact data, a sex code guessed from the middle name, and one
        /// identity-document line.
        /// </summary>
        private Dictionary<string, object> BuildMedCardModel(Models.Contract c, Models.Client cl)
        {
            var hasGuardian = !string.IsNullOrWhiteSpace(cl.GuardianFullName);
            var customerName = hasGuardian ? cl.GuardianFullName! : cl.FullName;
            var patientName = cl.FullName;
            var customerAddress = hasGuardian ? (cl.GuardianAddress ?? cl.Address ?? "") : (cl.Address ?? "");
            var customerPhone = hasGuardian ? (cl.GuardianPhone ?? cl.Phone ?? "") : (cl.Phone ?? "");
            var customerSnils = cl.Snils ?? "";

            // The sex code is set only from middle-name endings: "вна", "чна", "шна" or "нна" give
            // "2", and "вич", "ич" or "ыч" give "1", so "Ивановна" gives "2". A blank or unmatched
            // middle name leaves it empty. The checks are case-sensitive.
            var genderCode = "";
            if (!string.IsNullOrWhiteSpace(cl.MiddleName))
            {
                if (cl.MiddleName.EndsWith("вна") || cl.MiddleName.EndsWith("чна")
                    || cl.MiddleName.EndsWith("шна") || cl.MiddleName.EndsWith("нна"))
                    genderCode = "2";
                else if (cl.MiddleName.EndsWith("вич") || cl.MiddleName.EndsWith("ич")
                    || cl.MiddleName.EndsWith("ыч"))
                    genderCode = "1";
            }

            // A birth certificate wins whenever its series or number is non-blank; otherwise the
            // client's own passport is used, not the guardian's. An absent part is concatenated as
            // an empty string, and with neither document the line stays empty.
            var identityDoc = "";
            if (!string.IsNullOrWhiteSpace(cl.BirthCertificateSeries) || !string.IsNullOrWhiteSpace(cl.BirthCertificateNumber))
                identityDoc = "Свидетельство о рождении, серия " + cl.BirthCertificateSeries + ", № " + cl.BirthCertificateNumber;
            else if (!string.IsNullOrWhiteSpace(cl.PassportSeries) || !string.IsNullOrWhiteSpace(cl.PassportNumber))
                identityDoc = "Паспорт, серия " + cl.PassportSeries + ", № " + cl.PassportNumber;

            // The phone flag uses the same guardian-then-client phone value as the displayed
            // phone, so it is true exactly when that value is non-blank.
            return new Dictionary<string, object>
            {
                ["contract_number"] = c.ContractNumber ?? "",
                ["contract_date"] = c.ContractDate.ToString("dd.MM.yyyy"),
                ["patient_full_name"] = patientName ?? "",
                ["patient_birth_date"] = cl.DateOfBirth?.ToString("dd.MM.yyyy") ?? "",
                ["patient_sex"] = genderCode ?? "",
                ["customer_address"] = customerAddress ?? "",
                ["customer_phone"] = customerPhone ?? "",
                ["customer_snils"] = customerSnils ?? "",
                ["customer_oms_policy"] = cl.OmsPolicy ?? "",
                ["patient_identity_document"] = identityDoc ?? "",
                ["customer_full_name"] = customerName ?? "",
                ["HasCustomerPhone"] = !string.IsNullOrWhiteSpace(customerPhone),

                ["Номер_договора"] = c.ContractNumber ?? "",
                ["Дата_договора"] = c.ContractDate.ToString("dd.MM.yyyy"),
                ["ФИО_пациента"] = patientName ?? "",
                ["Дата_рождения_пациента"] = cl.DateOfBirth?.ToString("dd.MM.yyyy") ?? "",
                ["Пол"] = genderCode ?? "",
                ["Адрес"] = customerAddress ?? "",
                ["Телефон"] = customerPhone ?? "",
                ["СНИЛС"] = customerSnils ?? "",
                ["Полис_ОМС"] = cl.OmsPolicy ?? "",
                ["Документ_пациента"] = identityDoc ?? "",
                ["ФИО_заказчика"] = customerName ?? "",
                ["Есть_телефон"] = !string.IsNullOrWhiteSpace(customerPhone),
            };
        }
    }
}
