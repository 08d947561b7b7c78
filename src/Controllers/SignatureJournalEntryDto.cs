namespace Ixdezo.Api.Controllers;

/// <summary>
/// Одна запись журнала подписаний — проекция append-only
/// <c>AuditLogs</c>: событие подписания файла документа или SMS-input.
/// Поля однородны для обоих видов подписи; для <c>SmsInput</c> часть
/// крипто- и ФИО-полей <see langword="null"/> (сертификат здесь не
/// встраивается, окончательность входа — API-сторона).
/// </summary>
/// <param name="Id">Идентификатор записи аудита.</param>
/// <param name="SignatureType">Вид подписи: <c>FileSign</c>, <c>RawCms</c> или <c>SmsInput</c>.</param>
/// <param name="Event">Событие: <c>Attempt</c>, <c>Success</c>, <c>Fail</c>, <c>Locked</c> или <c>Deleted</c>.</param>
/// <param name="EntityType">Тип сущности события (<c>Documents</c>/<c>DocumentSignatures</c>/<c>AuthenticationTokens</c>/<c>Referrals</c>/<c>Applications</c>/<c>Protocols</c>/<c>DocumentAppendices</c>).</param>
/// <param name="EntityId">Идентификатор сущности события.</param>
/// <param name="DocumentNumber">Номер документа (<c>Number</c>), если документ-носитель есть.</param>
/// <param name="DocumentFileName">Имя файла подписанного документа.</param>
/// <param name="DocumentHash">SHA256-отпечаток файла (hex).</param>
/// <param name="SignerRole">Роль подписанта профиля <c>DocumentProfile.Signer{k}Role</c>.</param>
/// <param name="SignerName">ФИО подписанта; <see langword="null"/> для SmsInput.</param>
/// <param name="SignerPosition">Должность подписанта; <see langword="null"/> для SmsInput.</param>
/// <param name="ActorUserId">Идентификатор автора события в <c>Users</c>.</param>
/// <param name="ActorUsername">Логин автора события.</param>
/// <param name="ActorFullName">ФИО автора события.</param>
/// <param name="PatientPhoneMasked">
/// <c>maskedPhone</c> для SmsInput (нормы ФЗ-152: только маскированный
/// номер, полный номер в инвалидированном challenge не сохранён);
/// для FileSign — <see langword="null"/>.
/// </param>
/// <param name="SigningId">
/// Per-patient ссылка: <c>Referral.Id</c> для SmsInput-обращений,
/// для FileSign — <see langword="null"/>.
/// </param>
/// <param name="FailedAttempts">
/// Счётчик ошибок проверки challenge для SmsInput.
/// </param>
/// <param name="IsLocked">
/// Флаг блокировки challenge (SmsInput).
/// </param>
/// <param name="SmsProvider">
/// Идентификатор SMS-провайдера для SmsInput; <see langword="null"/>
/// для RawCms.
/// </param>
/// <param name="CertificateSubject">
/// Компактное описание сертификата из CMS-подписи (<c>FileSignResult</c>),
/// сохранённое буфером аудита по тому же фактическому результату, что
/// выполнил подписание файла; для RawCms/SmsInput — <see langword="null"/>.
/// </param>
/// <param name="CertificateThumbprint">
/// SHA1-отпечаток сертификата (компактный hex) из общего подписывающего
/// буфера; для RawCms/SmsInput — <see langword="null"/>.
/// </param>
/// <param name="CertificateIssuer">
/// Издатель сертификата подписанта; <see langword="null"/> для RawCms/SmsInput.
/// </param>
/// <param name="CertificateSerialNumber">
/// Серийный номер сертификата подписанта; <see langword="null"/> для
/// RawCms/SmsInput.
/// </param>
/// <param name="CertificateValidFrom">
/// Начало действия сертификата подписанта; <see langword="null"/> для
/// RawCms/SmsInput.
/// </param>
/// <param name="CertificateValidTo">
/// Конец действия сертификата подписанта; <see langword="null"/> для
/// RawCms/SmsInput.
/// </param>
/// <param name="Algorithm">
/// Алгоритм CMS-подписи с фактической проверкой из общего подписывающего
/// буфера (<c>FileSignResult</c>); сохраняется результат проверки, которую
/// выполняет контракт подписания, а не формат без проверки. Для RawCms
/// выставляет <c>DocumentSigningController.Verify</c> после криптопроверки
/// SignedCms; для SmsInput/FileSign — <see langword="null"/> (SMS-фиксация
/// не выполняет проверку подписи).
/// </param>
/// <param name="CryptoVerified">
/// Флаг фактической проверки подписи контрактом подписания. Для SmsInput и
/// FileSign <see langword="null"/>: SMS-фиксация не выполняет проверку подписи,
/// значение не фабрикуется. Для RawCms фактическая криптопроверка возвращается
/// контрактом подписания, выставляется <c>DocumentSigningController.Verify</c>
/// по факту проверки и попадает в буфер аудита; <see langword="null"/> — только
/// для documentSignatureId из legacy-записи без буфера аудита.
/// </param>
/// <param name="DocumentSignatureId">
/// Идентификатор сохранённой подписи документа для RawCms:
/// возвращается самой записью аудита
/// (<c>DocumentSigningController.Verify</c> — <c>documentSignatureId</c>).
/// <see langword="null"/> для FileSign (подпись файла — append-only
/// снимок) и SmsInput.
/// </param>
/// <param name="IpAddress">IP-адрес клиента буфера аудита (для FileSign); для RawCms/SmsInput — <see langword="null"/>.</param>
/// <param name="UserAgent">
/// User-Agent клиента из буфера аудита (для FileSign); для RawCms/SmsInput — <see langword="null"/>.
/// </param>
/// <param name="Success">
/// Итог попытки подписания: <see langword="true"/> — завершилась успехом,
/// <see langword="false"/> — неуспешная попытка.
/// </param>
/// <param name="ErrorMessage">
/// Текст ошибки неуспешной попытки (ErrorPayload/status); <see langword="null"/> для успешной.
/// </param>
/// <param name="EventAt">Время события (<c>StartedAt</c> append-only события).</param>
/// <param name="CreatedAt">Время фиксации записи клиента.</param>
public record SignatureJournalEntryDto(
    int Id,
    string SignatureType,
    string Event,
    string? EntityType,
    int EntityId,
    string? DocumentNumber,
    string? DocumentFileName,
    string? DocumentHash,
    string? SignerRole,
    string? SignerName,
    string? SignerPosition,
    int? ActorUserId,
    string ActorUsername,
    string ActorFullName,
    string? PatientPhoneMasked,
    int? SigningId,
    int FailedAttempts,
    bool IsLocked,
    string? SmsProvider,
    string? CertificateSubject,
    string? CertificateThumbprint,
    string? CertificateIssuer,
    string? CertificateSerialNumber,
    DateTime? CertificateValidFrom,
    DateTime? CertificateValidTo,
    string? Algorithm,
    bool? CryptoVerified,
    int? DocumentSignatureId,
    string? IpAddress,
    string? UserAgent,
    bool Success,
    string? ErrorMessage,
    DateTime EventAt,
    DateTime CreatedAt);
