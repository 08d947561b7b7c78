/*
 * Fills a DOCX template with values for a client, department, signer, contract and optional
 * electronic-signature marks, and returns the result as bytes. Render copies the template into
 * memory and walks the paragraphs of the body, each header part and each footer part. It hands
 * each paragraph to ProcessParagraph together with a closure over ResolveToken. ProcessParagraph
 * joins the paragraph's run text so that tokens split across runs are still found, rewrites the
 * affected Text elements in place, and turns newlines in values into line breaks. ResolveToken
 * maps each trimmed key (a Russian dotted path, an English alias or an underscore name) to a
 * string, using small formatting and translation helpers, and returns unknown keys as their
 * original placeholder.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixdezo.Api.Models;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixdezo.Api.Services;

/// <summary>Подстановка {{токенов}} в DOCX.</summary>
public static class DocxTemplateRenderer
{
    /// <summary>
    /// The key is one or more characters other than '}', so it may contain dots or spaces but never
    /// a closing brace. The pattern is compiled and shared because every paragraph with a token is
    /// scanned several times: once to detect a token, once to replace, and once to enumerate the
    /// matches.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"\{\{(?<key>[^}]+)\}\}", RegexOptions.Compiled);

    /// <summary>Подставляет токены в DOCX-шаблон.</summary>
    public static byte[] Render(
        string templatePath,
        Client client,
        Department department,
        Signer signer,
        string contractNumber,
        DateTime nowUtc,
        DateTime? contractDate = null,
        DocxSignatureContext? signatures = null)
    {
        // Checked up front so that a bad path fails with a message naming the template before any
        // package is opened.
        if (!File.Exists(templatePath))
            throw new FileNotFoundException($"Template DOCX not found: {templatePath}");

        // The template is read and edited only in memory, so the file on disk is never written to.
        byte[] templateBytes = File.ReadAllBytes(templatePath);
        // A default MemoryStream is filled by Write instead of being built over the array, because
        // a stream built over a fixed array cannot grow and the saved package may be larger than
        // the template.
        using var stream = new MemoryStream();
        stream.Write(templateBytes, 0, templateBytes.Length);
        // Rewound so that the OpenXml SDK reads the package from its first byte.
        stream.Position = 0;

        // Opened for editing. The using block must end, which closes the package and flushes its
        // parts into the stream, before the bytes are taken at the end.
        using (var doc = WordprocessingDocument.Open(stream, true))
        {
            // A package without a main part, or a main part without a body, skips the body pass;
            // headers and footers are still handled when a main part exists.
            var body = doc.MainDocumentPart?.Document.Body;
            // Every part receives a closure over the same arguments, so a given key resolves the
            // same way in the body, in every header and in every footer.
            if (body is not null)
                ProcessElement(body, key => ResolveToken(key, client, department, signer, contractNumber, nowUtc, contractDate, signatures));

            if (doc.MainDocumentPart is not null)
            {
                // Header and footer parts are searched separately; these and the body are the only
                // parts this method visits.
                foreach (var header in doc.MainDocumentPart.HeaderParts)
                    ProcessElement(header.Header, key => ResolveToken(key, client, department, signer, contractNumber, nowUtc, contractDate, signatures));

                foreach (var footer in doc.MainDocumentPart.FooterParts)
                    ProcessElement(footer.Footer, key => ResolveToken(key, client, department, signer, contractNumber, nowUtc, contractDate, signatures));
            }

            // Writes the edited part XML back into the package before the using block closes it.
            doc.Save();
        }

        // ToArray copies the whole stream regardless of Position, so no rewind is needed after
        // saving.
        return stream.ToArray();
    }

    /// <summary>
    /// Processes each paragraph on its own, including paragraphs nested in tables under the
    /// element, so a token can never span two paragraphs.
    /// </summary>
    private static void ProcessElement(OpenXmlElement element, Func<string, string> resolver)
    {
        // Materialised with ToList first because ProcessParagraph inserts Break and Text elements,
        // and changing the tree while a lazy Descendants walk is running would disturb the
        // enumeration.
        var paragraphs = element.Descendants<Paragraph>().ToList();
        foreach (var paragraph in paragraphs)
            ProcessParagraph(paragraph, resolver);
    }

    /// <summary>
    /// Works on the concatenated text of the paragraph's runs, then maps each match's offsets back
    /// onto the individual Text elements. This way a token that Word has split across several runs,
    /// for example by a spell-check or formatting change, is still replaced.
    /// </summary>
    private static void ProcessParagraph(Paragraph paragraph, Func<string, string> resolver)
    {
        // Only runs that are direct children of the paragraph are read, so runs wrapped in other
        // elements, such as hyperlinks, take no part in this pass.
        var runs = paragraph.Elements<Run>().ToList();
        if (runs.Count == 0) return;

        // Only Text elements contribute characters. Tabs, breaks and drawings add nothing, so
        // every offset computed below counts Text content alone.
        var fullText = new StringBuilder();
        foreach (var run in runs)
            foreach (var t in run.Elements<Text>())
                fullText.Append(t.Text);

        string text = fullText.ToString();
        // A paragraph without any token is left fully untouched, including the xml:space settings
        // of its Text elements.
        if (!TokenRegex.IsMatch(text)) return;

        // This replacement only detects whether anything would change. The loop further down calls
        // the resolver again for each match and performs the actual edit.
        string resolved = TokenRegex.Replace(text, m =>
        {
            string key = m.Groups["key"].Value;
            return resolver(key);
        });

        // When every token resolves to its own placeholder, as unknown keys without surrounding
        // spaces do, the paragraph stays exactly as it was.
        if (resolved == text) return;

        // Значение токена встаёт в текст того прогона, где токен начинается (с его оформлением),
        // остаток токена убирается из следующих текстов; рисунки, табуляции, разрывы и поля прогонов остаются.
        var texts = runs.SelectMany(r => r.Elements<Text>()).ToList();
        // starts[i] is the offset in the joined text at which texts[i] begins. For example, the
        // texts "No. {{Дог" and "овор.Номер}}!" give starts of 0 and 9.
        var starts = new int[texts.Count];
        for (int i = 1; i < texts.Count; i++)
            starts[i] = starts[i - 1] + texts[i - 1].Text.Length;
        // Matches are handled from last to first. Editing a later token then never shifts
        // characters that an earlier token still has to slice, and starts stays valid because
        // everything before the current match is unchanged.
        foreach (var m in TokenRegex.Matches(text).Reverse())
        {
            // first is the last Text that starts at or before the token's opening brace; last is
            // the last Text that starts before the token's end. In the example the token covers
            // offsets 4 to 21, which gives first 0 and last 1.
            int first = Array.FindLastIndex(starts, s => s <= m.Index), last = Array.FindLastIndex(starts, s => s < m.Index + m.Length);
            // Texts after first give up their share of the token. The last one keeps only what
            // follows the closing braces, and any text lying wholly inside the token becomes
            // empty. In the example texts[1] keeps the substring from index 12, which is "!".
            for (int i = last; i > first; i--)
                texts[i].Text = i == last ? texts[i].Text[(m.Index + m.Length - starts[i])..] : "";
            // The first text keeps its prefix before the token and receives the value. When the
            // token lies entirely within it, it also keeps its own suffix. In the example "No.
            // {{Дог" becomes "No. " followed by the contract number.
            var t = texts[first];
            t.Text = t.Text[..(m.Index - starts[first])] + resolver(m.Groups["key"].Value)
                + (first == last ? t.Text[(m.Index + m.Length - starts[first])..] : "");
        }

        // Every Text in a changed paragraph is marked to preserve spaces, so leading or trailing
        // spaces around a substituted value are kept.
        foreach (var t in texts)
        {
            t.Space = SpaceProcessingModeValues.Preserve;
            // Values such as signature stamps contain newlines. CRLF is first normalised to LF; a
            // lone CR is not split. Each line after the first becomes a Break plus a new Text
            // inside the same run, so it keeps the run's formatting.
            string[] lines = t.Text.Replace("\r\n", "\n").Split('\n');
            t.Text = lines[0];
            OpenXmlElement after = t;
            // InsertAfterSelf returns the inserted element, so after always points to the newest
            // Text. A three-line value therefore ends up as Text, Break, Text, Break, Text, in
            // order.
            for (int i = 1; i < lines.Length; i++)
                after = after.InsertAfterSelf(new Break()).InsertAfterSelf(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
    }

    /// <summary>
    /// Several spellings of the same field (Russian dotted paths, English camelCase aliases and
    /// underscore names) lead to the same property or helper, so templates written with any of them
    /// render alike.
    /// </summary>
    private static string ResolveToken(string key, Client client, Department department, Signer signer, string contractNumber, DateTime nowUtc, DateTime? contractDate, DocxSignatureContext? signatures = null)
    {
        // The key is trimmed, so "{{ Договор.Номер }}" resolves like "{{Договор.Номер}}"; a null
        // key becomes empty and falls through to the default arm.
        key = (key ?? string.Empty).Trim();
        // nowUtc is converted once. contractDate also passes through ToLocalTime: a value of Local
        // kind stays as it is, while an Unspecified or Utc value is treated as UTC and shifted by
        // the server offset.
        var now = nowUtc.ToLocalTime();
        var date = (contractDate ?? now).ToLocalTime();

        // Keys are matched exactly and case-sensitively. The final arm rebuilds the placeholder
        // around the trimmed key so that unknown tokens remain visible. Russian-named date tokens
        // use ru-RU and the English aliases use the invariant culture; both patterns are fixed
        // with literal dots, so the printed digits are the same.
        return key switch
        {
            // Пациент
            "Пациент.ФИО" => client.FullName,
            "Пациент.Фамилия" => client.LastName ?? "",
            "Пациент.Имя" => client.FirstName ?? "",
            "Пациент.Отчество" => client.MiddleName ?? "",
            "Пациент.ДатаРождения" => FormatDate(client.BirthDate),
            "Пациент.Возраст" => CalculateAge(client.BirthDate),
            "Пациент.Телефон" => client.Phone ?? "",
            "Пациент.СНИЛС" => client.Snils ?? "",
            "Пациент.АдресПрописки" => client.RegistrationAddress ?? "",
            "Пациент.АдресФактический" => ResolveActualAddress(client),
            "Пациент.АдресПроживания" => ResolveActualAddress(client),
            "Пациент.ПодписьКлиента" => client.ClientSignature ?? "",
            "Пациент.ПодписьПредставителя" => client.RelativeSignature ?? "",
            "Пациент.Документ.Тип" => TranslateDocType(client.IdentityDocType),
            "Пациент.Документ.Серия" => client.IdentitySeries ?? "",
            "Пациент.Документ.Номер" => client.IdentityNumber ?? "",
            "Пациент.Документ.КемВыдан" => client.IdentityIssuedBy ?? "",
            "Пациент.Документ.ДатаВыдачи" => FormatDate(client.IdentityIssueDate),
            "Пациент.Документ.КодПодразделения" => client.IdentityDeptCode ?? "",
            // Свидетельство о рождении (СВ) — кладётся в IdentitySeries/Number/IssuedBy/IssueDate
            "Пациент.СвидетельствоОРождении.Тип" => "Свидетельство о рождении",
            "Пациент.СвидетельствоОРождении.СерияНомер" => BirthCertSeriesNumber(client),
            "Пациент.СвидетельствоОРождении.ОрганЗАГС" => BirthCertRegistryOffice(client),
            "Пациент.ОМС" => client.OmsPolicy ?? "",
            "Пациент.Недееспособный" => client.IsIncapacitated ? "Да" : "Нет",
            "Пациент.Сопровождающий.ФИО" => client.CompanionFullName ?? "",
            "Пациент.Пол" => TranslateGender(client.Gender),
            "Пациент.ПолКод" => client.Gender ?? "",
            "Пациент.Мобильность" => TranslateMobility(client.Mobility),
            "Пациент.МобильностьКод" => client.Mobility ?? "",

            // Представитель (для недееспособных/РФР)
            "Представитель.ФИО" => RepresentativeFullName(client),
            "Представитель.Фамилия" => client.LegalRepLastName ?? "",
            "Представитель.Имя" => client.LegalRepFirstName ?? "",
            "Представитель.Отчество" => client.LegalRepMiddleName ?? "",
            "Представитель.ДатаРождения" => FormatDate(client.LegalRepBirthDate),
            "Представитель.Телефон" => client.LegalRepPhone ?? "",
            "Представитель.СНИЛС" => client.LegalRepSnils ?? "",
            "Представитель.АдресПрописки" => client.LegalRepRegistrationAddress ?? "",
            "Представитель.Документ.Тип" => TranslateDocType(client.LegalRepIdentityDocType),
            "Представитель.Документ.Серия" => client.LegalRepIdentitySeries ?? "",
            "Представитель.Документ.Номер" => client.LegalRepIdentityNumber ?? "",
            "Представитель.Документ.КемВыдан" => client.LegalRepIdentityIssuedBy ?? "",
            "Представитель.Документ.ДатаВыдачи" => FormatDate(client.LegalRepIdentityIssueDate),
            "Представитель.Документ.КодПодразделения" => client.LegalRepIdentityDeptCode ?? "",
            "Представитель.ОМС" => client.LegalRepOmsPolicy ?? "",
            // Синонимы с префиксом "ЗаконныйПредставитель" — для соответствия ТЗ форматному пути {{Пациент.ЗаконныйПредставитель.X}}.
            "Пациент.ЗаконныйПредставитель.ФИО" => RepresentativeFullName(client),
            "Пациент.ЗаконныйПредставитель.Фамилия" => client.LegalRepLastName ?? "",
            "Пациент.ЗаконныйПредставитель.Имя" => client.LegalRepFirstName ?? "",
            "Пациент.ЗаконныйПредставитель.Отчество" => client.LegalRepMiddleName ?? "",
            "Пациент.ЗаконныйПредставитель.Телефон" => client.LegalRepPhone ?? "",
            "Пациент.ЗаконныйПредставитель.СНИЛС" => client.LegalRepSnils ?? "",
            "Пациент.ЗаконныйПредставитель.ОМС" => client.LegalRepOmsPolicy ?? "",
            "Пациент.ЗаконныйПредставитель.АдресПрописки" => client.LegalRepRegistrationAddress ?? "",
            // attribute-path синонимы для ЗаконныйПредставитель
            "Пациент.ЗаконныйПредставитель.Документ.Тип" => TranslateDocType(client.LegalRepIdentityDocType),
            "Пациент.ЗаконныйПредставитель.Документ.Серия" => client.LegalRepIdentitySeries ?? "",
            "Пациент.ЗаконныйПредставитель.Документ.Номер" => client.LegalRepIdentityNumber ?? "",
            "Пациент.ЗаконныйПредставитель.Документ.КемВыдан" => client.LegalRepIdentityIssuedBy ?? "",
            "Пациент.ЗаконныйПредставитель.Документ.ДатаВыдачи" => FormatDate(client.LegalRepIdentityIssueDate),
            "Пациент.ЗаконныйПредставитель.Документ.КодПодразделения" => client.LegalRepIdentityDeptCode ?? "",

            // Договор
            "Договор.Номер" => contractNumber ?? "",
            "Договор.Дата" => date.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),
            "Договор.Сегодня" => now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),

            // Отделение / Организация
            "Отделение.Название" => department.Name ?? "",

            // Подписант
            "Подписант.ФИО" => signer.FullName ?? "",
            "Подписант.ФИОКраткое" => SignerShortName(signer),
            "Подписант.Должность" => signer.Position ?? "",
            "Подписант.Основание" => SignerBasis(signer),

            // Система
            "Система.ТекущаяДата" => now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),
            "Система.ТекущееВремя" => now.ToString("HH:mm", CultureInfo.GetCultureInfo("ru-RU")),
            "Система.ТекущаяДатаВремя" => now.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU")),

            // ==================== АЛИАСЫ ДЛЯ СОВМЕСТИМОСТИ С ПАРСЕРОМ ====================

            // Данные пациента
            "client.fullName" => client.FullName,
            "client.lastName" => client.LastName ?? "",
            "client.firstName" => client.FirstName ?? "",
            "client.middleName" => client.MiddleName ?? "",
            "client.birthDate" => FormatDate(client.BirthDate),
            "client.age" => CalculateAge(client.BirthDate),
            "client.phone" => client.Phone ?? "",
            "client.snils" => client.Snils ?? "",
            "client.registrationAddress" => client.RegistrationAddress ?? "",
            "client.actualAddress" => ResolveActualAddress(client),
            "client.actualAddressSameAsRegistration" => client.ActualAddressSameAsRegistration ? "true" : "false",
            "client.gender" => TranslateGender(client.Gender),
            "client.genderCode" => client.Gender ?? "",
            "client.mobility" => TranslateMobility(client.Mobility),
            "client.mobilityCode" => client.Mobility ?? "",
            "client.birthCertificate.type" => "Свидетельство о рождении",
            "client.birthCertificate.seriesNumber" => BirthCertSeriesNumber(client),
            "client.birthCertificate.registryOffice" => BirthCertRegistryOffice(client),

            // Реабилитационная карта
            "rehab.diagnosisCode" => client.RehabDiagnosisCode ?? "",
            "rehab.icd10" => client.RehabDiagnosisCode ?? "",
            "rehab.mainDiagnosis" => client.RehabMainDiagnosis ?? "",
            "rehab.clinicalDiagnosis" => client.RehabMainDiagnosis ?? "",
            "rehab.comorbidDiagnosis" => client.RehabComorbidDiagnosis ?? "",
            "rehab.icfDiagnosis" => client.RehabIcfDiagnosis ?? "",
            "rehab.rehabDiagnosis" => client.RehabIcfDiagnosis ?? "",
            "rehab.disabilityGroup" => TranslateDisabilityGroup(client.RehabDisabilityGroup),
            "rehab.disabilityGroupCode" => client.RehabDisabilityGroup ?? "",
            "rehab.relativeFullName" => client.RehabRelativeFullName ?? "",
            "rehab.relativeRelationship" => client.RehabRelativeRelationship ?? "",
            "rehab.relativePhone" => client.RehabRelativePhone ?? "",
            "rehab.relativeShortName" => ShortName(client.RehabRelativeFullName),
            "rehab.allDiagnoses" => AllDiagnoses(client),
            "rehab.hasRehabCard" => HasRehabCard(client) ? "Да" : "Нет",

            // Реабкарта
            "Реабкарта.МКБ10" => client.RehabDiagnosisCode ?? "",
            "Реабкарта.ДиагнозКод" => client.RehabDiagnosisCode ?? "",
            "Реабкарта.ОсновнойДиагноз" => client.RehabMainDiagnosis ?? "",
            "Реабкарта.КлиническийОсновнойДиагноз" => client.RehabMainDiagnosis ?? "",
            "Реабкарта.СопутствующийДиагноз" => client.RehabComorbidDiagnosis ?? "",
            "Реабкарта.МКФ" => client.RehabIcfDiagnosis ?? "",
            "Реабкарта.РеабилитационныйДиагноз" => client.RehabIcfDiagnosis ?? "",
            "Реабкарта.ГруппаИнвалидности" => TranslateDisabilityGroup(client.RehabDisabilityGroup),
            "Реабкарта.ГруппаИнвалидностиКод" => client.RehabDisabilityGroup ?? "",
            "Реабкарта.Родственник.ФИО" => client.RehabRelativeFullName ?? "",
            "Реабкарта.Родственник.СтепеньРодства" => client.RehabRelativeRelationship ?? "",
            "Реабкарта.Родственник.Телефон" => client.RehabRelativePhone ?? "",
            "Реабкарта.Родственник.ФИОКраткое" => ShortName(client.RehabRelativeFullName),
            "Реабкарта.ВсеДиагнозы" => AllDiagnoses(client),
            "Реабкарта.Заполнена" => HasRehabCard(client) ? "Да" : "Нет",

            // Представитель
            "legalRep.fullName" => RepresentativeFullName(client),
            "legalRep.phone" => client.LegalRepPhone ?? "",

            // Отделение / Организация
            "department.name" => department.Name ?? "",

            // Подписант
            "signer.fullName" => signer.FullName ?? "",
            "signer.shortName" => SignerShortName(signer),
            "signer.position" => signer.Position ?? "",
            "signer.basis" => SignerBasis(signer),

            // Договор
            "contract.number" => contractNumber ?? "",
            "contract.date" => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            "contract.today" => now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),

            // Система
            "system.date" => now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            "system.time" => now.ToString("HH:mm", CultureInfo.InvariantCulture),
            "system.dateTime" => now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),

            // Пациент
            "ФИО_пациента" => client.FullName,
            "ФИО_пациента_подпись" => client.ClientSignature ?? "",
            "Дата_рождения_пациента" => FormatDate(client.BirthDate),
            "Возраст_пациента" => CalculateAge(client.BirthDate),
            "Пол_пациента" => TranslateGender(client.Gender),
            "Адрес_регистрации_пациента" => client.RegistrationAddress ?? "",
            "Адрес_фактического_проживания_пациента" => ResolveActualAddress(client),
            "Документ_тип_пациента" => TranslateDocType(client.IdentityDocType),
            "Паспорт_серия_пациента" => client.IdentitySeries ?? "",
            "Паспорт_номер_пациента" => client.IdentityNumber ?? "",
            "Паспорт_кем_выдан_пациента" => client.IdentityIssuedBy ?? "",
            "Паспорт_дата_пациента" => FormatDate(client.IdentityIssueDate),

            // Представитель
            "ФИО_представителя" => RepresentativeFullName(client),
            "Дата_рождения_представителя" => FormatDate(client.LegalRepBirthDate),
            "Пол_представителя" => "",
            "Адрес_регистрации_представителя" => client.LegalRepRegistrationAddress ?? "",
            "Адрес_фактического_проживания_представителя" => client.LegalRepRegistrationAddress ?? "",
            "Гражданство_представителя" => "РФ",
            "Документ_тип_представителя" => TranslateDocType(client.LegalRepIdentityDocType),
            "Паспорт_серия_представителя" => client.LegalRepIdentitySeries ?? "",
            "Паспорт_номер_представителя" => client.LegalRepIdentityNumber ?? "",
            "Паспорт_кем_выдан_представителя" => client.LegalRepIdentityIssuedBy ?? "",
            "Паспорт_код_подразделения_представителя" => client.LegalRepIdentityDeptCode ?? "",

            // Организация / Подписант
            "ФИО_медработника" => signer.FullName ?? "",
            "ФИО_медработника_подпись" => SignerShortName(signer),
            "Должность_медработника" => signer.Position ?? "",
            "Контактное_лицо_ФИО" => RepresentativeFullName(client),
            "Контактное_лицо_телефон" => client.LegalRepPhone ?? client.Phone ?? "",
            "Основания_представительства" => "",
            "Дата_договора" => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),

            // ==================== INTERACTIVE FORM токены ====================
            // Подпись пациента
            "Подпись.Пациента" => "",
            "Подпись.Пациента.ДатаПодписания" => "",
            "Подпись.Пациента.Имя" => "",
            "Подпись.Пациента.ФИО" => "",
            // Подпись сотрудника
            "Подпись.Сотрудника" => "",
            "Подпись.Сотрудника.ДатаПодписания" => "",
            "Подпись.Сотрудника.ФИО" => signer.FullName ?? "",
            "Подпись.Сотрудника.Должность" => signer.Position ?? "",

            // ==================== АЛИАСЫ ДЛЯ INTERACTIVE FORM (camelCase) ====================
            "signature.patient" => "",
            "signature.patient.date" => "",
            "signature.patient.name" => "",
            "signature.employee" => "",
            "signature.employee.date" => "",
            "signature.employee.name" => signer.FullName ?? "",
            "signature.employee.position" => signer.Position ?? "",

            // ==================== Реквизиты ЭП (отметки подписи в документе) ====================
            // Отметка КЭП сотрудника — реальные данные сертификата + дата подписания.
            // Безопасно выдаёт пустую строку, если подписей ещё нет.
            "Подпись.Сотрудника.ОтметкаКЭП" => SignatureStamp("employee-kep", signatures, signer, client),
            // Отметка простой ЭП пациента — одноразовый код + дата подписания.
            "Подпись.Пациента.ОтметкаЭП" => SignatureStamp("patient-ep", signatures, signer, client),
            // Отметка простой ЭП представителя.
            "Подпись.Представителя.ОтметкаЭП" => SignatureStamp("rep-ep", signatures, signer, client),
            // Атрибутные синонимы
            "signature.employee.kepMark" => SignatureStamp("employee-kep", signatures, signer, client),
            "signature.patient.epMark" => SignatureStamp("patient-ep", signatures, signer, client),
            "signature.rep.epMark" => SignatureStamp("rep-ep", signatures, signer, client),

            // DEFAULT: возвращаем плейсхолдер как есть
            _ => "{{" + key + "}}",
        };
    }

    /// <summary>Текст отметки о ЭП для подставляемой строки документа.</summary>
    private static string SignatureStamp(string markType, DocxSignatureContext? ctx, Signer signer, Client client)
    {
        // Builds a stamp of several lines joined by '\n', which ProcessParagraph later turns into
        // line breaks. Only the employee mark is treated as qualified; patient and representative
        // marks are shown as simple signatures.
        bool isKep = markType == "employee-kep";
        // A null context, an absent mark for that signer, or an unrecognised markType all lead to
        // an empty string, so a stamp token simply disappears until that party has signed.
        DocxSignatureMark? mark = markType switch
        {
            "employee-kep" => ctx?.Employee,
            "patient-ep" => ctx?.Patient,
            "rep-ep" => ctx?.Representative,
            _ => null
        };
        if (mark is null) return "";

        var sb = new StringBuilder();
        sb.Append("ДОКУМЕНТ ПОДПИСАН ЭЛЕКТРОННОЙ ПОДПИСЬЮ");
        // The header line and the kind line are always present once a mark exists; every later
        // line depends on its own field being filled.
        sb.Append('\n').Append(isKep ? "Вид подписи: усиленная квалифицированная (КЭП)" : "Вид подписи: простая (ПЭП)");
        if (!string.IsNullOrWhiteSpace(mark.OwnerName)) sb.Append('\n').Append("Владелец: ").Append(mark.OwnerName.Trim());
        // Position, certificate number and validity lines are written only for the qualified
        // employee mark, even when a simple mark carries those fields.
        if (isKep && !string.IsNullOrWhiteSpace(mark.Position)) sb.Append('\n').Append("Должность: ").Append(mark.Position.Trim());
        if (isKep && !string.IsNullOrWhiteSpace(mark.CertSerialNumber)) sb.Append('\n').Append("Сертификат № ").Append(mark.CertSerialNumber.Trim());
        // The validity line needs both the start and the end date; if only one of them is set, the
        // line is left out.
        if (isKep && mark.CertValidFrom is not null && mark.CertValidTo is not null)
            sb.Append('\n').Append($"Срок действия: с {mark.CertValidFrom.Value.ToLocalTime():dd.MM.yyyy} по {mark.CertValidTo.Value.ToLocalTime():dd.MM.yyyy}");
        // The signing time is converted with ToLocalTime and printed with seconds. For example, a
        // patient mark with an owner, a signing time and key info yields five lines: header, kind,
        // owner, date and key.
        if (mark.SignedAt is not null) sb.Append('\n').Append($"Дата подписания: {mark.SignedAt.Value.ToLocalTime():dd.MM.yyyy HH:mm:ss}");
        // The one-time-code line is written only for simple marks, never for the qualified
        // employee mark.
        if (!isKep && !string.IsNullOrWhiteSpace(mark.KeyInfo)) sb.Append('\n').Append("Ключ проверки: одноразовый код (СМС) на ").Append(mark.KeyInfo.Trim());
        return sb.ToString();
    }

    // ==================== ВСПОМОГАТЕЛЬНЫЕ МЕТОДЫ ====================

    /// <summary>Перевод типа документа на русский.</summary>
    private static string TranslateDocType(string? docType)
    {
        // The lookup is trimmed and lower-cased, so " Passport " maps to the Russian label; an
        // unrecognised code is returned exactly as given, untrimmed.
        if (string.IsNullOrWhiteSpace(docType)) return "";
        return docType.Trim().ToLowerInvariant() switch
        {
            "passport" => "Паспорт РФ",
            "birth_certificate" => "Свидетельство о рождении",
            "foreign_passport" => "Заграничный паспорт",
            "military_id" => "Военный билет",
            "residence_permit" => "Вид на жительство",
            _ => docType,
        };
    }

    /// <summary>СВ: серия и номер через « № » (если оба заполнены).</summary>
    private static string BirthCertSeriesNumber(Client c)
    {
        // Reads the same identity fields as the passport tokens, with no check of the stored
        // document type.
        var series = (c.IdentitySeries ?? "").Trim();
        var number = (c.IdentityNumber ?? "").Trim();
        // Series "AB" and number "123" give "AB № 123". With only one of them filled, that one is
        // returned alone; with neither, the result is empty.
        if (series.Length > 0 && number.Length > 0) return series + " № " + number;
        return series.Length > 0 ? series : number;
    }

    /// <summary>СВ: «ЗАГС г. Москва от 01.01.2020».</summary>
    private static string BirthCertRegistryOffice(Client c)
    {
        // Joins the issuing office and the date with " от ". With only one of them present, that
        // one is returned; with neither, the result is empty.
        var office = (c.IdentityIssuedBy ?? "").Trim();
        var date = FormatDate(c.IdentityIssueDate);
        if (office.Length > 0 && date.Length > 0) return office + " от " + date;
        return office.Length > 0 ? office : date;
    }

    /// <summary>Форматирует дату в формат DD.MM.YYYY.</summary>
    private static string FormatDate(DateTime? dt)
    {
        if (!dt.HasValue) return "";
        // ToLocalTime treats a value whose Kind is not Local as UTC, so the printed day follows
        // the server's time zone.
        return dt.Value.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"));
    }

    /// <summary>Возвращает возраст пациента по дате рождения.</summary>
    private static string CalculateAge(DateTime? birthDate)
    {
        if (!birthDate.HasValue) return "";
        // Compares against the local current date, while birthDate is used as stored, without
        // conversion.
        var today = DateTime.Today;
        int age = today.Year - birthDate.Value.Year;
        // Subtracting years overcounts by one when this year's birthday is still ahead. For
        // someone born in June and checked in March fourteen years later, today.AddYears(-14)
        // falls in March of the birth year, before the birth date, so 14 becomes 13.
        if (birthDate.Value.Date > today.AddYears(-age)) age--;
        return age.ToString();
    }

    /// <summary>Полное ФИО представителя: {Фамилия} {Имя} {Отчество}, если оно задано; иначе — CompanionFullName.</summary>
    private static string RepresentativeFullName(Client c)
    {
        // Any non-blank part of the legal representative's name takes priority; the companion's
        // name is used only when all three parts are blank.
        bool hasParts = !string.IsNullOrWhiteSpace(c.LegalRepLastName)
                     || !string.IsNullOrWhiteSpace(c.LegalRepFirstName)
                     || !string.IsNullOrWhiteSpace(c.LegalRepMiddleName);
        if (!hasParts) return c.CompanionFullName ?? "";
        // The parts are joined with single spaces, and only the two ends are trimmed.
        return $"{c.LegalRepLastName} {c.LegalRepFirstName} {c.LegalRepMiddleName}".Trim();
    }

    /// <summary>Возвращает короткое ФИО (Фамилия И.О.).</summary>
    private static string SignerShortName(Signer s)
    {
        // The blank check guarantees at least one word after splitting, so parts[0] below always
        // exists.
        if (string.IsNullOrWhiteSpace(s.FullName)) return "";
        // The first word stays whole; the second and third contribute initials. "Surname Name
        // Patronymic" gives "Surname N.P.", two words give "Surname N.", a single word is returned
        // as is, and words after the third are dropped.
        var parts = s.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3)
            return $"{parts[0]} {parts[1][0]}.{parts[2][0]}.";
        if (parts.Length == 2)
            return $"{parts[0]} {parts[1][0]}.";
        return parts[0];
    }

    /// <summary>Формирует строку основания доверенности по заполненным полям.</summary>
    private static string SignerBasis(Signer s)
    {
        // Both fields give "number from date". Otherwise the result falls back to the number
        // alone, then to the date alone, and is empty when neither is set.
        if (!string.IsNullOrWhiteSpace(s.PowerOfAttorneyNumber) && s.PowerOfAttorneyDate is not null)
            return $"доверенность №{s.PowerOfAttorneyNumber} от {s.PowerOfAttorneyDate:dd.MM.yyyy}";
        if (!string.IsNullOrWhiteSpace(s.PowerOfAttorneyNumber))
            return $"доверенность №{s.PowerOfAttorneyNumber}";
        if (s.PowerOfAttorneyDate is not null)
            return $"доверенность от {s.PowerOfAttorneyDate:dd.MM.yyyy}";
        return "";
    }

    /// <summary>Отдаёт фактический адрес или адрес регистрации при совпадении либо отсутствии фактического.</summary>
    private static string ResolveActualAddress(Client c) =>
        c.ActualAddressSameAsRegistration
            ? (c.RegistrationAddress ?? "")
            : (string.IsNullOrWhiteSpace(c.ActualAddress) ? (c.RegistrationAddress ?? "") : c.ActualAddress);

    /// <summary>Переводит пол кода в читаемую русскую фразу.</summary>
    private static string TranslateGender(string? gender)
    {
        // Accepts English codes and Russian one-letter forms in any case or padding; other values
        // pass through unchanged.
        if (string.IsNullOrWhiteSpace(gender)) return "";
        return gender.Trim().ToLowerInvariant() switch
        {
            "male" => "мужской",
            "female" => "женский",
            "м" => "мужской",
            "ж" => "женский",
            _ => gender,
        };
    }

    /// <summary>Переводит код мобильности пациента в русскую фразу.</summary>
    private static string TranslateMobility(string? mobility)
    {
        if (string.IsNullOrWhiteSpace(mobility)) return "";
        // Only three codes are translated; any other value is returned as stored.
        return mobility.Trim().ToLowerInvariant() switch
        {
            "independent" => "самостоятельно",
            "wheelchair" => "на кресле-коляске",
            "with_support" => "с опорой (трость, ходунки, сопровождение)",
            _ => mobility,
        };
    }

    /// <summary>Переводит код группы инвалидности в русское описание.</summary>
    private static string TranslateDisabilityGroup(string? group)
    {
        if (string.IsNullOrWhiteSpace(group)) return "";
        // "1" to "3" become Roman-numeral groups, "none" and "child" get descriptive labels, and
        // anything else is returned unchanged.
        return group.Trim().ToLowerInvariant() switch
        {
            "1" => "I группа",
            "2" => "II группа",
            "3" => "III группа",
            "none" => "Без инвалидности",
            "child" => "Ребёнок-инвалид",
            _ => group,
        };
    }

    /// <summary>Короткое ФИО (Фамилия И.О.).</summary>
    private static string ShortName(string? fullName)
    {
        // Same splitting rule as SignerShortName, applied here to an arbitrary name string such as
        // the rehab relative's.
        if (string.IsNullOrWhiteSpace(fullName)) return "";
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3)
            return $"{parts[0]} {parts[1][0]}.{parts[2][0]}.";
        if (parts.Length == 2)
            return $"{parts[0]} {parts[1][0]}.";
        return parts[0];
    }

    /// <summary>Объединяет все диагнозы пациента в одну строку.</summary>
    private static string AllDiagnoses(Client c)
    {
        // Skips blank entries and labels the comorbid and ICF diagnoses. A main diagnosis X plus a
        // comorbid Y gives "X; Сопутствующий: Y"; the diagnosis code is never included.
        var diagnoses = new List<string>();
        if (!string.IsNullOrWhiteSpace(c.RehabMainDiagnosis))
            diagnoses.Add(c.RehabMainDiagnosis);
        if (!string.IsNullOrWhiteSpace(c.RehabComorbidDiagnosis))
            diagnoses.Add("Сопутствующий: " + c.RehabComorbidDiagnosis);
        if (!string.IsNullOrWhiteSpace(c.RehabIcfDiagnosis))
            diagnoses.Add("МКФ: " + c.RehabIcfDiagnosis);
        return string.Join("; ", diagnoses);
    }

    /// <summary>Проверяет, заполнена ли реабилитационная карта.</summary>
    private static bool HasRehabCard(Client c) =>
        !string.IsNullOrWhiteSpace(c.RehabDiagnosisCode) ||
        !string.IsNullOrWhiteSpace(c.RehabMainDiagnosis) ||
        !string.IsNullOrWhiteSpace(c.RehabIcfDiagnosis) ||
        !string.IsNullOrWhiteSpace(c.RehabDisabilityGroup);
}
