/*
 * One schedule booking. It links specialist, procedure and patient through required ids, and a
 * room through an optional one. Day and times are fixed-width strings that sort correctly as text.
 */
namespace Ixdezo.Api.Models;

/// <summary>Запись расписания. Date — "yyyy-MM-dd", StartTime/EndTime — "HH:mm".</summary>
public class SlotScheduleEntry
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string Date { get; set; } = "";
    public string StartTime { get; set; } = "";
    /// <summary>
    /// EndTime is stored, not derived from the procedure's DefaultDuration.
    /// </summary>
    public string EndTime { get; set; } = "";
    public int SpecialistId { get; set; }
    public int ProcedureId { get; set; }
    public int PatientId { get; set; }
    public int? RoomId { get; set; }
    public string Status { get; set; } = "scheduled";
    /// <summary>"gz" | "paid".</summary>
    public string PaymentType { get; set; } = "gz";
    public string? Notes { get; set; }
    /// <summary>Идентификатор пакета копирования дня (для отмены).</summary>
    public string? CopyBatch { get; set; }
    /// <summary>
    /// Nullable, so a booking can exist without a recorded creator.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
