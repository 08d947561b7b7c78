namespace Ixdezo.Api.Selletor.Models;

/// <summary>Шаблон документа, хранимый в БД (ключ — имя файла).</summary>
public class DocumentTemplate
{
    /// <summary>
    /// Primary key. Startup deletes duplicate FileName rows before it rebuilds the table's indexes.
    /// </summary>
    public string FileName { get; set; } = "";
    public string? Content { get; set; } = "";
    public byte[]? DocxData { get; set; }
    public string? Title { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
