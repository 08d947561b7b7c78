/*
 * Fills an HTML template's {{key}} tokens with data about a client, a department, a signer, a
 * contract and the clock, and later turns signature placeholders into signed marks. Render runs
 * TokenRegex over the template. Signature keys become raw placeholder markup built by
 * SignatureBlock or SigMarkPlaceholder. Every other key is looked up, formatted by the private
 * helpers and HTML-encoded, and unknown keys become empty. ApplySignature is meant to run on HTML
 * that Render produced: it rebuilds the same placeholder strings and swaps them for signed markup,
 * so the placeholder builders and the replacement code must keep producing identical text.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Services;

/// <summary>
/// Stateless helpers: every method works only from its arguments, and the one shared field is a
/// read-only regex, so concurrent calls do not interfere.
/// </summary>
public static class DocumentTemplateRenderer
{
    /// <summary>
    /// A match is "{{", then one or more characters other than "}", captured as key, then "}}". A
    /// key therefore cannot contain "}", and "{{}}" is left as text because the group needs at
    /// least one character. The pattern is compiled once and reused for every render.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"\{\{(?<key>[^}]+)\}\}", RegexOptions.Compiled);

    /// <summary>
    /// Returns the template with every token replaced. The lambda runs once per token, and only the
    /// switch arm that matches its key is evaluated. Each token therefore reads just the client,
    /// department or signer fields that its key needs.
    /// </summary>
    public static string Render(
        string? html,
        Client client,
        Department department,
        Signer signer,
        string? contractNumber,
        DateTime nowUtc,
        DateTime? contractDate = null)
    {
        // A null or empty template yields an empty string before any argument is touched.
        if (string.IsNullOrEmpty(html)) return string.Empty;

        // ToLocalTime converts using the server's time zone. A value of Unspecified kind is
        // treated as UTC, and a value already of Local kind is returned unchanged.
        var nowLocal = nowUtc.ToLocalTime();
        // An explicit contractDate drives the contract-date keys. Without one they show the
        // current local date, the same as the "today" keys.
        var docDate = contractDate?.ToLocalTime() ?? nowLocal;

        return TokenRegex.Replace(html, m =>
        {
            // Spaces inside the braces are trimmed, so "{{ client.age }}" and "{{client.age}}"
            // resolve alike. Matching below is exact and case-sensitive, so "Client.Age" falls to
            // the empty default.
            var key = (m.Groups["key"].Value ?? string.Empty).Trim();

            // ── Signature blocks and marks placeholders (markup) ─────────
            var markup = key switch
            {
                "Подпись.Пациента" => SignatureBlock("patient", null, null, null),
                "Подпись.Сотрудника" => SignatureBlock("employee", null, null, null),
                "signature.patient" => SignatureBlock("patient", null, null, null),
                "signature.employee" => SignatureBlock("employee", null, null, null),
                "Подпись.Сотрудника.ОтметкаКЭП" => SigMarkPlaceholder("employee-kep"),
                "Подпись.Пациента.ОтметкаЭП" => SigMarkPlaceholder("patient-ep"),
                "Подпись.Представителя.ОтметкаЭП" => SigMarkPlaceholder("rep-ep"),
                "signature.employee.kepMark" => SigMarkPlaceholder("employee-kep"),
                "signature.patient.epMark" => SigMarkPlaceholder("patient-ep"),
                "signature.rep.epMark" => SigMarkPlaceholder("rep-ep"),
                _ => null
            };
            // Markup is returned before the encoding step below, which would otherwise turn its
            // tags into visible text.
            if (markup is not null) return markup;

            // Every looked-up value passes through HtmlEncode, so characters such as < and & in
            // stored data appear as text rather than being read as markup. Keys the switch does
            // not know become "", so the token disappears instead of staying visible. Several keys
            // are aliases that read the same field. The Cyrillic date keys format with ru-RU and
            // the dotted English ones with the invariant culture. With these all-digit formats,
            // both produce the same text, for example "05.03.2024".
            return WebUtility.HtmlEncode(key switch
            {
                // ── Patient ──────────────────────────────────────────────
                "Пациент.ФИО" => client.FullName,
                "Пациент.Фамилия" => client.LastName ?? "",
                "Пациент.Имя" => client.FirstName ?? "",
                "Пациент.Отчество" => client.MiddleName ?? "",
                "Пациент.ДатаРождения" => FormatDate(client.BirthDate),
                "Пациент.Возраст" => CalculateAge(client.BirthDate),
                "Пациент.Телефон" => client.Phone ?? "",
                "Пациент.СНИЛС" => client.Snils ?? "",
                "Пациент.АдресПрописки" => client.RegistrationAddress ?? "",
                "Пациент.Документ.Тип" => TranslateDocType(client.IdentityDocType),
                "Пациент.Документ.Серия" => client.IdentitySeries ?? "",
                "Пациент.Документ.Номер" => client.IdentityNumber ?? "",
                "Пациент.Документ.КемВыдан" => client.IdentityIssuedBy ?? "",
                "Пациент.Документ.ДатаВыдачи" => FormatDate(client.IdentityIssueDate),
                "Пациент.Документ.КодПодразделения" => client.IdentityDeptCode ?? "",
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
                "Пациент.АдресФактический" => ResolveActualAddress(client),
                "Пациент.АдресПроживания" => ResolveActualAddress(client),
                "Пациент.ПодписьКлиента" => client.ClientSignature ?? "",
                "Пациент.ПодписьПредставителя" => client.RelativeSignature ?? "",

                // ── Legal Representative ─────────────────────────────────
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
                // Legacy namespace — kept for backward compat with templates that used "Законный представитель" prefix
                "Пациент.ЗаконныйПредставитель.ФИО" => RepresentativeFullName(client),
                "Пациент.ЗаконныйПредставитель.Фамилия" => client.LegalRepLastName ?? "",
                "Пациент.ЗаконныйПредставитель.Имя" => client.LegalRepFirstName ?? "",
                "Пациент.ЗаконныйПредставитель.Отчество" => client.LegalRepMiddleName ?? "",
                "Пациент.ЗаконныйПредставитель.Телефон" => client.LegalRepPhone ?? "",
                "Пациент.ЗаконныйПредставитель.СНИЛС" => client.LegalRepSnils ?? "",
                "Пациент.ЗаконныйПредставитель.ОМС" => client.LegalRepOmsPolicy ?? "",
                "Пациент.ЗаконныйПредставитель.АдресПрописки" => client.LegalRepRegistrationAddress ?? "",
                "Пациент.ЗаконныйПредставитель.Документ.Тип" => TranslateDocType(client.LegalRepIdentityDocType),
                "Пациент.ЗаконныйПредставитель.Документ.Серия" => client.LegalRepIdentitySeries ?? "",
                "Пациент.ЗаконныйПредставитель.Документ.Номер" => client.LegalRepIdentityNumber ?? "",
                "Пациент.ЗаконныйПредставитель.Документ.КемВыдан" => client.LegalRepIdentityIssuedBy ?? "",
                "Пациент.ЗаконныйПредставитель.Документ.ДатаВыдачи" => FormatDate(client.LegalRepIdentityIssueDate),
                "Пациент.ЗаконныйПредставитель.Документ.КодПодразделения" => client.LegalRepIdentityDeptCode ?? "",

                // ── Contract ─────────────────────────────────────────────
                "Договор.Номер" => contractNumber ?? "",
                "Договор.Дата" => docDate.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),
                "Договор.Сегодня" => nowLocal.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),

                // ── Department ───────────────────────────────────────────
                "Отделение.Название" => department.Name ?? "",

                // ── Signer ───────────────────────────────────────────────
                "Подписант.ФИО" => signer.FullName ?? "",
                "Подписант.ФИОКраткое" => SignerShortName(signer),
                "Подписант.Должность" => signer.Position ?? "",
                "Подписант.Основание" => SignerBasis(signer),

                // ── System ───────────────────────────────────────────────
                "Система.ТекущаяДата" => nowLocal.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),
                "Система.ТекущееВремя" => nowLocal.ToString("HH:mm", CultureInfo.GetCultureInfo("ru-RU")),
                "Система.ТекущаяДатаВремя" => nowLocal.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU")),

                // ── English aliases: Client ──────────────────────────────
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

                // ── English aliases: Rehab ───────────────────────────────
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

                // ── Legacy Реабкарта.* aliases ───────────────────────────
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

                // ── Representative / dotted English aliases ──────────────
                "legalRep.fullName" => RepresentativeFullName(client),
                "legalRep.phone" => client.LegalRepPhone ?? "",
                "department.name" => department.Name ?? "",
                "signer.fullName" => signer.FullName ?? "",
                "signer.shortName" => SignerShortName(signer),
                "signer.position" => signer.Position ?? "",
                "signer.basis" => SignerBasis(signer),
                "contract.number" => contractNumber ?? "",
                "contract.date" => docDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                "contract.today" => nowLocal.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                "system.date" => nowLocal.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                "system.time" => nowLocal.ToString("HH:mm", CultureInfo.InvariantCulture),
                "system.dateTime" => nowLocal.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),

                // ── Signature blocks ─────────────────────────────────────
                "Подпись.Пациента.ДатаПодписания" => "",
                "Подпись.Пациента.Имя" => "",
                "Подпись.Пациента.ФИО" => "",
                "Подпись.Сотрудника.ДатаПодписания" => "",
                "Подпись.Сотрудника.ФИО" => signer.FullName ?? "",
                "Подпись.Сотрудника.Должность" => signer.Position ?? "",
                "signature.patient.date" => "",
                "signature.patient.name" => "",
                "signature.employee.date" => "",
                "signature.employee.name" => signer.FullName ?? "",
                "signature.employee.position" => signer.Position ?? "",

                // ── Legacy Russian-label aliases ─────────────────────────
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
                "ФИО_медработника" => signer.FullName ?? "",
                "ФИО_медработника_подпись" => SignerShortName(signer),
                "Должность_медработника" => signer.Position ?? "",
                "Контактное_лицо_ФИО" => RepresentativeFullName(client),
                "Контактное_лицо_телефон" => client.LegalRepPhone ?? client.Phone ?? "",
                "Основания_представительства" => "",
                "Дата_договора" => docDate.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),

                _ => ""
            });
        });
    }

    /// <summary>
    /// A blank code yields "". Otherwise the code is trimmed and lower-cased only for matching, so
    /// " Passport " maps to "Паспорт РФ". An unknown code is returned exactly as stored, untrimmed.
    /// </summary>
    private static string TranslateDocType(string? docType)
    {
        if (string.IsNullOrWhiteSpace(docType)) return "";
        return docType.Trim().ToLowerInvariant() switch
        {
            "passport" => "Паспорт РФ",
            "birth_certificate" => "Свидетельство о рождении",
            "foreign_passport" => "Заграничный паспорт",
            "military_id" => "Военный билет",
            "residence_permit" => "Вид на жительство",
            _ => docType
        };
    }

    /// <summary>
    /// Reads the same series and number fields that the passport keys use. With series "AB" and
    /// number "123456" it returns "AB № 123456". If only one of them is present, that one is
    /// returned alone, and if both are blank the result is "".
    /// </summary>
    private static string BirthCertSeriesNumber(Client c)
    {
        var series = (c.IdentitySeries ?? "").Trim();
        var number = (c.IdentityNumber ?? "").Trim();
        if (series.Length > 0 && number.Length > 0) return series + " № " + number;
        return series.Length > 0 ? series : number;
    }

    /// <summary>
    /// Combines the issuing office with the issue date, formatted by FormatDate, as "office от
    /// dd.MM.yyyy". If only one part is present it is returned alone, and if both are missing the
    /// result is "".
    /// </summary>
    private static string BirthCertRegistryOffice(Client c)
    {
        var office = (c.IdentityIssuedBy ?? "").Trim();
        var date = FormatDate(c.IdentityIssueDate);
        if (office.Length > 0 && date.Length > 0) return office + " от " + date;
        return office.Length > 0 ? office : date;
    }

    /// <summary>
    /// Maps "1", "2" and "3" to Roman-numeral group labels and maps "none" and "child" to fixed
    /// phrases. Matching ignores case and surrounding spaces, and any other code is returned as
    /// stored.
    /// </summary>
    private static string TranslateDisabilityGroup(string? group)
    {
        if (string.IsNullOrWhiteSpace(group)) return "";
        return group.Trim().ToLowerInvariant() switch
        {
            "1" => "I группа",
            "2" => "II группа",
            "3" => "III группа",
            "none" => "Без инвалидности",
            "child" => "Ребёнок-инвалид",
            _ => group
        };
    }

    /// <summary>
    /// A missing date yields "". A value of Utc or Unspecified kind is shifted to server local time
    /// before formatting. For example, a midnight UTC value shows as the previous day on a server
    /// with a negative UTC offset.
    /// </summary>
    private static string FormatDate(DateTime? dt)
    {
        if (!dt.HasValue) return "";
        return dt.Value.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"));
    }

    /// <summary>
    /// Counts completed years against the server's current date, DateTime.Today, not against the
    /// nowUtc given to Render. A missing birth date yields "".
    /// </summary>
    private static string CalculateAge(DateTime? birthDate)
    {
        if (!birthDate.HasValue) return "";
        var today = DateTime.Today;
        var age = today.Year - birthDate.Value.Year;
        // Takes one year off when this year's birthday has not yet come. If the birth date is in
        // September and today is in June fourteen calendar years later, 14 becomes 13. For a 29
        // February birthday in a non-leap year, the year is counted from 1 March.
        if (birthDate.Value.Date > today.AddYears(-age)) age--;
        return age.ToString();
    }

    /// <summary>
    /// The legal representative's name takes priority, and the companion's full name is used only
    /// when all three name parts are blank.
    /// </summary>
    private static string RepresentativeFullName(Client c)
    {
        var hasParts = !string.IsNullOrWhiteSpace(c.LegalRepLastName) ||
                       !string.IsNullOrWhiteSpace(c.LegalRepFirstName) ||
                       !string.IsNullOrWhiteSpace(c.LegalRepMiddleName);
        // When any part is present, the parts are joined with single spaces and the ends are
        // trimmed. If every part is blank, a null companion name gives "".
        return !hasParts ? (c.CompanionFullName ?? "") : $"{c.LegalRepLastName} {c.LegalRepFirstName} {c.LegalRepMiddleName}".Trim();
    }

    /// <summary>
    /// Builds "Surname I.P." from the signer's full name split on spaces, with empty entries
    /// dropped. "A B C" gives "A B.C.", and "A B" gives "A B.". A single word is returned as is,
    /// and words after the third are ignored. A blank name gives "".
    /// </summary>
    private static string SignerShortName(Signer s)
    {
        if (string.IsNullOrWhiteSpace(s.FullName)) return "";
        var parts = s.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 ? $"{parts[0]} {parts[1][0]}.{parts[2][0]}." :
               parts.Length == 2 ? $"{parts[0]} {parts[1][0]}." : parts[0];
    }

    /// <summary>
    /// Describes the power of attorney from whichever parts are present: number and date, number
    /// only, date only, or "" when both are missing. The date is formatted as stored, without
    /// local-time conversion. The result is still HTML-encoded by Render.
    /// </summary>
    private static string SignerBasis(Signer s)
    {
        if (!string.IsNullOrWhiteSpace(s.PowerOfAttorneyNumber) && s.PowerOfAttorneyDate is not null)
            return $"доверенность №{s.PowerOfAttorneyNumber} от {s.PowerOfAttorneyDate:dd.MM.yyyy}";
        if (!string.IsNullOrWhiteSpace(s.PowerOfAttorneyNumber))
            return "доверенность №" + s.PowerOfAttorneyNumber;
        return s.PowerOfAttorneyDate is not null ? $"доверенность от {s.PowerOfAttorneyDate:dd.MM.yyyy}" : "";
    }

    /// <summary>
    /// Applies the same initials rule as SignerShortName to any name string. Here it is used for
    /// the rehab relative. For example, "A B C" gives "A B.C.", and a blank name gives "".
    /// </summary>
    private static string ShortName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return "";
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 ? $"{parts[0]} {parts[1][0]}.{parts[2][0]}." :
               parts.Length == 2 ? $"{parts[0]} {parts[1][0]}." : parts[0];
    }

    /// <summary>
    /// Lists the main diagnosis, then the comorbid diagnosis and then the ICF diagnosis, each
    /// labelled after the first, joined with "; ". Blank parts are skipped, and the diagnosis code
    /// is never included. If all three are blank, the result is "".
    /// </summary>
    private static string AllDiagnoses(Client c)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(c.RehabMainDiagnosis)) parts.Add(c.RehabMainDiagnosis);
        if (!string.IsNullOrWhiteSpace(c.RehabComorbidDiagnosis)) parts.Add("Сопутствующий: " + c.RehabComorbidDiagnosis);
        if (!string.IsNullOrWhiteSpace(c.RehabIcfDiagnosis)) parts.Add("МКФ: " + c.RehabIcfDiagnosis);
        return string.Join("; ", parts);
    }

    /// <summary>
    /// The card counts as filled when any of the code, main diagnosis, ICF diagnosis or disability
    /// group is non-blank. A comorbid diagnosis alone does not count.
    /// </summary>
    private static bool HasRehabCard(Client c) =>
        !string.IsNullOrWhiteSpace(c.RehabDiagnosisCode) ||
        !string.IsNullOrWhiteSpace(c.RehabMainDiagnosis) ||
        !string.IsNullOrWhiteSpace(c.RehabIcfDiagnosis) ||
        !string.IsNullOrWhiteSpace(c.RehabDisabilityGroup);

    /// <summary>
    /// Accepts English words or single Cyrillic letters, ignoring case and surrounding spaces. A
    /// blank value gives "", and an unknown value is returned as stored.
    /// </summary>
    private static string TranslateGender(string? gender)
    {
        if (string.IsNullOrWhiteSpace(gender)) return "";
        return gender.Trim().ToLowerInvariant() switch
        {
            "male" or "м" => "мужской",
            "female" or "ж" => "женский",
            _ => gender
        };
    }

    /// <summary>
    /// Translates the three known mobility codes to Russian phrases, ignoring case and surrounding
    /// spaces. A blank value gives "", and any other code is returned as stored.
    /// </summary>
    private static string TranslateMobility(string? mobility)
    {
        if (string.IsNullOrWhiteSpace(mobility)) return "";
        return mobility.Trim().ToLowerInvariant() switch
        {
            "independent" => "самостоятельно",
            "wheelchair" => "на кресле-коляске",
            "with_support" => "с опорой (трость, ходунки, сопровождение)",
            _ => mobility
        };
    }

    /// <summary>
    /// When the same-as-registration flag is set, the registration address wins even if an actual
    /// address is filled in. Otherwise a blank actual address falls back to the registration
    /// address, and a missing registration address gives "".
    /// </summary>
    private static string ResolveActualAddress(Client c)
    {
        if (c.ActualAddressSameAsRegistration) return c.RegistrationAddress ?? "";
        return string.IsNullOrWhiteSpace(c.ActualAddress) ? (c.RegistrationAddress ?? "") : c.ActualAddress;
    }

    /// <summary>
    /// Отображаемый блок подписи (вставляется в HTML документа при подписании).
    /// Без даты подписания или ФИО рисует плейсхолдер.
    /// </summary>
    public static string SignatureBlock(string signerType, DateTime? signedAt, string? fullName, string? hash)
    {
        // Both a timestamp and a non-empty name are needed. A hash alone still produces the
        // placeholder.
        var isSigned = signedAt.HasValue && !string.IsNullOrEmpty(fullName);
        // Only "patient" gets the ПЭП label, and any other type string, including "employee", gets
        // КЭП. The placeholder text depends on nothing else, so every call for a given type
        // returns identical markup.
        var typeLabel = signerType == "patient" ? "ПЭП" : "КЭП";

        if (isSigned)
        {
            // The signing time is shown in server local time and formatted with the current
            // culture.
            var dateStr    = signedAt!.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
            var hashStr    = hash ?? "";
            var signerStr  = signerType == "employee" ? "Документ подписан квалифицированной электронной подписью (КЭП)"
                : "Документ подписан простой электронной подписью (ПЭП)";

            return $@"<div class=""signature-block signed"" style=""border:2px solid #10b981;border-radius:8px;padding:12px 16px;margin:16px 0;background:#f0fdf4;"">
  <div style=""display:flex;align-items:center;gap:8px;margin-bottom:8px;"">
    <span style=""color:#10b981;font-size:18px;"">✓</span>
    <strong style=""color:#065f46;"">{signerStr}</strong>
  </div>
  <div style=""font-size:13px;color:#374151;"">
    <div><strong>Подписант:</strong> {WebUtility.HtmlEncode(fullName)}</div>
    <div><strong>Дата подписания:</strong> {dateStr}</div>
    {(!string.IsNullOrEmpty(hashStr) ? "<div><strong>Хэш документа (SHA-256):</strong> <code style='font-size:10px;background:#e5e7eb;padding:2px 4px;border-radius:3px;word-break:break-all;'>" + hashStr + "</code></div>" : "")}
  </div>
</div>";
        }

        // ApplySignature finds this exact string in rendered HTML. Any change to its markup, even
        // whitespace, stops exact matching for documents that are already rendered and leaves only
        // the regex fallback to find them.
        return $@"<div class=""signature-block placeholder"" style=""border:2px dashed #cbd5e1;border-radius:8px;padding:12px 16px;margin:16px 0;background:#f8fafc;text-align:center;"">
  <div style=""color:#94a3b8;font-size:13px;"">
    <div style=""font-size:24px;margin-bottom:4px;"">✍</div>
    <div>Место для подписи ({typeLabel})</div>
    <div style=""font-size:11px;margin-top:4px;"">Будет заполнено после подписания</div>
  </div>
</div>";
    }

    /// <summary>
    /// Применяет данные подписи к HTML последовательно:
    /// 1. Заменяет блок подписи.
    /// 2. Вставляет отметку об ЭП (sig-mark) вместо плейсхолдера отметки.
    /// </summary>
    public static string ApplySignature(string html, string signerType, DateTime signedAt, string fullName, string hash, string? certificateInfo = null)
    {
        // The signed block is built by the same builder that Render used, so the placeholder it
        // replaces here is the same text.
        var signedBlock = SignatureBlock(signerType, signedAt, fullName, hash);
        // Passing nulls reproduces byte for byte the placeholder that Render inserted for this
        // signer type.
        var placeholderBlock = SignatureBlock(signerType, null, null, null);

        // 1. Заменяем визуальный блок подписи
        string result;
        // When the placeholder is found verbatim, string.Replace swaps every occurrence, so a
        // template holding the same signature token twice gets two signed blocks.
        if (html.Contains(placeholderBlock))
        {
            result = html.Replace(placeholderBlock, signedBlock);
        }
        else
        {
            // Used when the placeholder is no longer verbatim, for example after other styles were
            // added to it. The lazy match runs from the placeholder's opening tag up to the first
            // "</div>" followed by two more closing tags separated only by whitespace. That point
            // is the end of its last inner line, its wrapper and the outer div.
            const string sigBlockPattern =
                "<div class=\"signature-block placeholder\"[^>]*>.*?</div>\\s*</div>\\s*</div>";
            // Singleline lets "." cross line breaks inside the block. Only placeholders whose
            // label matches this signer type are replaced, and other signers' placeholders are
            // kept as found.
            result = Regex.Replace(html, sigBlockPattern, m => m.Value.Contains(signerType == "patient" ? "(ПЭП)" : "(КЭП)") ? signedBlock : m.Value, RegexOptions.Singleline);
        }

        // 2. Подстановка отметки ЭП — заменяем плейсхолдер отметки, вставленный вместо {{Подпись.Сотрудника.ОтметкаКЭП}}
        //    (или {{Подпись.Пациента.ОтметкаЭП}}, {{Подпись.Представителя.ОтметкаЭП}}), на многострочный mark-блок.
        var dateStr = signedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
        // The signing time is shown in server local time. The name is HTML-encoded before it is
        // placed into the mark markup.
        var hashStr = hash ?? "";
        var safeName = WebUtility.HtmlEncode(fullName);

        // Only "employee" and "patient" produce marks. For any other type, the block step above
        // still runs, but every sig-mark placeholder is left untouched.
        if (signerType == "employee")
        {
            // The certificate details are encoded and added on their own line after the hash. When
            // they are null or empty, nothing is added.
            var certLine = !string.IsNullOrEmpty(certificateInfo)
                ? "<br>" + WebUtility.HtmlEncode(certificateInfo)
                : "";
            var kepMark = $"<div class=\"sig-mark\" data-type=\"employee-kep\" style=\"border:1px solid #10b981;border-radius:4px;padding:8px 12px;margin:8px 0;font-size:11px;color:#065f46;background:#f0fdf4;\">" +
                          $"<strong>Документ подписан квалифицированной электронной подписью (КЭП)</strong><br>" +
                          $"Подписант: {safeName}<br>" +
                          $"Дата подписания: {dateStr}<br>" +
                          $"Хэш документа (SHA-256): <code style=\"font-size:10px;word-break:break-all;\">{hashStr}</code>" +
                          certLine + "</div>";

            // Replaces the current hidden placeholder that Render inserts for the employee mark
            // token.
            result = result.Replace(SigMarkPlaceholder("employee-kep"), kepMark);
            // Also replaces the older dashed form, so documents rendered with either placeholder
            // format receive the mark.
            result = result.Replace(SigMarkPlaceholderLegacy("employee-kep"), kepMark);
        }
        else if (signerType == "patient")
        {
            var epMark = $"<div class=\"sig-mark\" data-type=\"patient-ep\" style=\"border:1px solid #10b981;border-radius:4px;padding:8px 12px;margin:8px 0;font-size:11px;color:#065f46;background:#f0fdf4;\">" +
                         $"<strong>Документ подписан простой электронной подписью (ПЭП)</strong><br>" +
                         $"Подписант: {safeName}<br>" +
                         $"Дата подписания: {dateStr}<br>" +
                         $"Хэш документа (SHA-256): <code style=\"font-size:10px;word-break:break-all;\">{hashStr}</code></div>";

            result = result.Replace(SigMarkPlaceholder("patient-ep"), epMark);
            // The patient's signature also fills representative placeholders, using the same
            // patient mark.
            result = result.Replace(SigMarkPlaceholder("rep-ep"), epMark);
            result = result.Replace(SigMarkPlaceholderLegacy("patient-ep"), epMark);
            result = result.Replace(SigMarkPlaceholderLegacy("rep-ep"), epMark);
        }

        return result;
    }

    /// <summary>
    /// Render inserts this string and ApplySignature searches for it, so both sides must keep it
    /// byte-identical. Being hidden and empty, it shows nothing until it is replaced.
    /// </summary>
    private static string SigMarkPlaceholder(string type)
    {
        // Скрытый пустой div — плейсхолдер отметки до подписания
        return "<div class=\"sig-mark\" data-type=\"" + type + "\" style=\"display:none;\"></div>";
    }

    /// <summary>
    /// Rebuilds the older visible placeholder so ApplySignature can still find it in documents
    /// rendered with that format.
    /// </summary>
    private static string SigMarkPlaceholderLegacy(string type)
    {
        // Legacy: блок «Место для отметки об электронной подписи» (предыдущий формат плейсхолдера)
        var typeLabel = type.Contains("kep") ? "КЭП" : "ПЭП";
        // The label depends on whether the type contains "kep": "employee-kep" gives КЭП, and
        // "patient-ep" and "rep-ep" give ПЭП.
        return $"<div class=\"sig-mark\" data-type=\"{type}\" style=\"border:1px dashed #94a3b8;border-radius:4px;padding:8px 12px;margin:8px 0;font-size:11px;color:#64748b;background:#f8fafc;text-align:center;\">Место для отметки об электронной подписи ({typeLabel})</div>";
    }
}
