namespace Ixdezo.Api.Selletor.Models;

/// <summary>Структурное подразделение (направление) с настройками нумерации договоров.</summary>
public class Department
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// The column is NOT NULL DEFAULT '' with at most 10 characters. Startup fills empty prefixes
    /// from the department name.
    /// </summary>
    public string? NumberPrefix { get; set; } = "";
    /// <summary>"Start" (ПРЕФИКС-0001) или "End" (0001-ПРЕФИКС).</summary>
    public string? NumberPrefixPosition { get; set; } = "Start";
    /// <summary>
    /// These defaults match the startup column defaults 1 and 4, so old and new rows number alike.
    /// </summary>
    public int ContractNumberStart { get; set; } = 1;
    public int ContractNumberDigits { get; set; } = 4;
}
