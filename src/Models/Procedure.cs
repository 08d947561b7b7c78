/*
 * A department procedure, ordered by SortOrder; RouteSheetEntry refers to it through ProcedureId.
 */
namespace Ixdezo.Api.Models;

public class Procedure
{
    public int Id { get; set; }
    public int DepartmentId { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
