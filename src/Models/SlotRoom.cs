/*
 * A schedule room of a department. It has a name, an optional number and floor, a type, a capacity
 * of 1 by default, a status of "available", and a hex color.
 */
namespace Ixdezo.Api.Models;

/// <summary>Кабинет расписания подразделения.</summary>
public class SlotRoom
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string Name { get; set; } = "";
    public string? Number { get; set; }
    public string RoomType { get; set; } = "general";
    public int? Floor { get; set; }
    public int Capacity { get; set; } = 1;
    public string Status { get; set; } = "available";
    public string Color { get; set; } = "#95a5a6";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
