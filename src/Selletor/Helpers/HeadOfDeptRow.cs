/*
 * Report row types: a shared base with contract, client, service, quantity and price fields, and a
 * head-of-department row that adds act date, phone, signer and notes. String properties start
 * empty rather than null.
 */
namespace Ixdezo.Api.Selletor.Helpers;

/// <summary>Общие поля строк выгрузок по услугам договоров.</summary>
public abstract class ServiceReportRow
{
    public string ContractNumber { get; set; } = "";
    public DateTime ContractDate { get; set; }
    public string ClientName { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Null leaves the matching spreadsheet cell empty in the Excel exports.
    /// </summary>
    public decimal? OriginalUnitPrice { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>Строка отчёта заведующего отделением (reports/head-of-department).</summary>
public class HeadOfDeptRow : ServiceReportRow
{
    public DateTime ActDate { get; set; }
    public string Phone { get; set; } = "";
    public string SignerName { get; set; } = "";
    public string Notes { get; set; } = "";
}
