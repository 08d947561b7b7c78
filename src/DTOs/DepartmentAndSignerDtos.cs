namespace Ixdezo.Api.DTOs;

/// <summary>
/// Полное описание подписанта (доверенного лица).
/// </summary>
public record SignerDto(
    int Id,
    int DepartmentId,
    string FullName,
    string Position,
    string PowerOfAttorneyNumber,
    DateOnly? PowerOfAttorneyDate,
    DateTime CreatedAt
);

/// <summary>
/// Запрос на создание подписанта.
/// </summary>
public record CreateSignerDto(
    int DepartmentId,
    string FullName,
    string Position,
    string PowerOfAttorneyNumber,
    DateOnly? PowerOfAttorneyDate
);

/// <summary>
/// Запрос на обновление подписанта.
/// </summary>
public record UpdateSignerDto(
    int DepartmentId,
    string FullName,
    string Position,
    string PowerOfAttorneyNumber,
    DateOnly? PowerOfAttorneyDate
);

/// <summary>
/// Полное описание шаблона документа.
/// </summary>
public record DocumentTemplateDto(
    int Id,
    string Name,
    int? DepartmentId,
    string? DepartmentName,
    string HtmlContent,
    bool HasDocx,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string Kind = "contract"
);

/// <summary>
/// Запрос на создание шаблона.
/// </summary>
public record CreateDocumentTemplateDto(
    string Name,
    int? DepartmentId,
    string HtmlContent,
    string? Kind = null
);
