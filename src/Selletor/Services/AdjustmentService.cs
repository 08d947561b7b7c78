using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Selletor.Data;
using Ixdezo.Api.Selletor.Models;

namespace Ixdezo.Api.Selletor.Services;

/// <summary>Ручные корректировки дашборда: добавляются к показателям отчётов.</summary>
public class AdjustmentService
{
    private readonly SelletorDbContext _db;

    public AdjustmentService(SelletorDbContext db)
    {
        _db = db;
    }

    /// <summary>Корректировки с датой в периоде [start; end] (с отделением).</summary>
    public async Task<List<DashboardAdjustment>> GetAdjustmentsAsync(DateTime start, DateTime end)
    {
        return await _db.DashboardAdjustments
            .Include(a => a.Department)
            .Where(a => a.Date >= start && a.Date <= end)
            .ToListAsync();
    }

    /// <summary>Суммы поправок по отобранным корректировкам (null — по всем).</summary>
    public static (decimal RevenueDelta, int ContractsDelta, int ActsDelta, int ProceduresDelta) SumDeltas(
        IEnumerable<DashboardAdjustment> adjustments, Func<DashboardAdjustment, bool>? filter)
    {
        var list = filter == null ? adjustments.ToList() : adjustments.Where(filter).ToList();
        return (list.Sum(EffectiveRevenueDelta), list.Sum(a => a.ContractsDelta), list.Sum(a => a.ActsDelta), list.Sum(a => a.ProceduresDelta));
    }

    /// <summary>Показатели с учётом отобранных корректировок.</summary>
    public static (decimal Revenue, int Contracts, int Acts, int Procedures) Apply(
        IEnumerable<DashboardAdjustment> adjustments, Func<DashboardAdjustment, bool> filter,
        decimal revenue, int contracts, int acts, int procedures)
    {
        var (r, c, a, p) = SumDeltas(adjustments, filter);
        return (revenue + r, contracts + c, acts + a, procedures + p);
    }

    /// <summary>Поправка выручки: RevenueDelta, а у старых записей — AdjustmentType («add» — прибавить, иначе вычесть) и Amount.</summary>
    public static decimal EffectiveRevenueDelta(DashboardAdjustment a)
    {
        if (a.RevenueDelta != 0) return a.RevenueDelta;
        return string.Equals(a.AdjustmentType, "add", StringComparison.OrdinalIgnoreCase) ? a.Amount : -a.Amount;
    }
}
