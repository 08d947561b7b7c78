/*
 * One procedure mark on a route sheet for a Date. It links RouteSheetId and ProcedureId and adds a
 * Completed flag and an optional comment.
 */
namespace Ixdezo.Api.Models;

public class RouteSheetEntry
{
    public int Id { get; set; }
    public int RouteSheetId { get; set; }
    public int ProcedureId { get; set; }
    public Procedure Procedure { get; set; } = null!;
    public DateTime Date { get; set; }
    public bool Completed { get; set; }
    public string? Comment { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
