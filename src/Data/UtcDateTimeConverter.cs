using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Ixdezo.Api.Data;

/// <summary>
/// Все DateTime хранятся в столбцах timestamp with time zone как UTC (Npgsql не принимает другие Kind):
/// значения без зоны — из JSON, строки запроса, Excel — считаются UTC, местное время переводится в UTC.
/// Подключается в ConfigureConventions обоих контекстов.
/// </summary>
public class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(
    v => v.Kind == DateTimeKind.Local ? v.ToUniversalTime() : DateTime.SpecifyKind(v, DateTimeKind.Utc),
    v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
