namespace Ixdezo.Api.Services;

/// <summary>
/// Производственный календарь РФ: рабочие дни — понедельник–пятница, кроме нерабочих праздничных дней
/// (ст. 112 ТК РФ), с переносами выходных по постановлениям Правительства.
/// </summary>
public static class RuProductionCalendar
{
    // Нерабочие праздничные дни (ст. 112 ТК РФ): 1–8 января, 23 февраля, 8 марта, 1 и 9 мая, 12 июня, 4 ноября
    private static readonly (int Month, int Day)[] Holidays =
    {
        (1, 1), (1, 2), (1, 3), (1, 4), (1, 5), (1, 6), (1, 7), (1, 8),
        (2, 23), (3, 8), (5, 1), (5, 9), (6, 12), (11, 4)
    };

    // Переносы по постановлениям Правительства: дополнительные выходные и рабочие субботы.
    // Для других лет праздник, совпавший с выходным, переносится на следующий рабочий день (кроме январских).
    private static readonly Dictionary<int, (string[] DaysOff, string[] WorkingDays)> Transfers = new()
    {
        [2024] = (new[] { "04-29", "04-30", "05-10", "12-30", "12-31" }, new[] { "04-27", "11-02", "12-28" }),
        [2025] = (new[] { "05-02", "05-08", "06-13", "11-03", "12-31" }, new[] { "11-01" }),
        [2026] = (new[] { "01-09", "03-09", "05-11", "12-31" }, Array.Empty<string>()),
    };

    /// <summary>Рабочие дни с <paramref name="from"/> по <paramref name="to"/> включительно.</summary>
    public static List<DateTime> GetWorkingDays(DateTime from, DateTime to)
    {
        var days = new List<DateTime>();
        // Both ends are cut to midnight and included; when from is later than to, the list comes
        // back empty.
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            if (IsWorkingDay(day))
                days.Add(day);
        }
        return days;
    }

    private static bool IsWorkingDay(DateTime day)
    {
        var key = day.ToString("MM-dd");
        // A year listed in Transfers uses only its own lists plus the fixed holidays. The
        // moved-holiday rule applies only to unlisted years. A transferred working day wins over
        // the weekend.
        if (Transfers.TryGetValue(day.Year, out var transfers))
        {
            if (transfers.WorkingDays.Contains(key)) return true;
            if (transfers.DaysOff.Contains(key)) return false;
        }
        else if (IsMovedHoliday(day))
        {
            return false;
        }
        return !IsWeekend(day) && !IsHoliday(day);
    }

    private static bool IsWeekend(DateTime day) => day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    private static bool IsHoliday(DateTime day) => Holidays.Contains((day.Month, day.Day));

    /// <summary>Первый рабочий день после праздника (кроме январских), пришедшегося на выходной.</summary>
    private static bool IsMovedHoliday(DateTime day)
    {
        if (IsWeekend(day) || IsHoliday(day)) return false;
        var previous = day.AddDays(-1);
        // Walks back over the run of weekends and holidays just before a working day. If 12 June
        // is a Sunday, Monday 13 June is off. One run moves at most one day.
        while (IsWeekend(previous) || IsHoliday(previous))
        {
            if (IsWeekend(previous) && IsHoliday(previous) && previous.Month != 1) return true;
            previous = previous.AddDays(-1);
        }
        return false;
    }
}
