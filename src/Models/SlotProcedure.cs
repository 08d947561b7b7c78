/*
 * A schedule procedure of a department. It has a name, a category and a type. The duration is in
 * minutes, 30 by default, and the payment type defaults to "oms".
 */
namespace Ixdezo.Api.Models;

/// <summary>Процедура расписания подразделения.</summary>
public class SlotProcedure
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string Name { get; set; } = "";
    public string? ShortName { get; set; }
    public string Category { get; set; } = "other";
    public string Type { get; set; } = "individual";
    /// <summary>Минуты.</summary>
    public int DefaultDuration { get; set; } = 30;
    /// <summary>"oms" | "paid".</summary>
    public string PaymentType { get; set; } = "oms";
    /// <summary>
    /// The participant cap defaults to 1, matching the "individual" Type default; this class does
    /// not enforce that.
    /// </summary>
    public int MaxParticipants { get; set; } = 1;
    public string BackgroundColor { get; set; } = "#3498db";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
