using Microsoft.EntityFrameworkCore;
using Ixdezo.Api.Data;
using Ixdezo.Api.Models;

namespace Ixdezo.Api.Services;

/// <summary>
/// Журнал электронного подписания (КЭП и ПЭП). Запись сохраняется сразу (вызывающий код уже сохранил своё);
/// сбой записи в журнал не прерывает подписание.
/// </summary>
public class SignatureJournalService
{
    private readonly AppDbContext _db;

    public SignatureJournalService(AppDbContext db)
    {
        _db = db;
    }

    public async Task LogAsync(SignatureJournalEntry entry)
    {
        // UserAgent is cut to its first 500 characters; null stays null.
        entry.UserAgent = entry.UserAgent?.Length > 500 ? entry.UserAgent[..500] : entry.UserAgent;
        _db.SignatureJournal.Add(entry);
        try
        {
            await _db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Detaching keeps the failed entry from being retried by the next SaveChangesAsync on
            // this context.
            _db.Entry(entry).State = EntityState.Detached;
            Console.WriteLine($"[Journal] Не удалось записать событие {entry.Event}: {ex.Message}");
        }
    }

    /// <summary>Маска телефона для журнала (152-ФЗ): «+7916***4567».</summary>
    public static string MaskPhone(string? phone) => Selletor.Services.SigningService.MaskPhone(phone);
}
