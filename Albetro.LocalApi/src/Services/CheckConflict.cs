using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Bu makine başka bir kasada değişen adisyonda kullanıcıya gösterilen mesaj. “Lütfen kontrol
/// edin” diyen eski metin, ödeme alınmış bir adisyonda operatöre düzeltecek bir şey
/// bırakmıyordu; artık yaşanan durum söyleniyor.
/// </summary>
internal static class CheckConflictMessage
{
    /// <summary>Değişimi işlem türünü bilmeyen çağrıcılar için (alias, toplu iade partisi)...</summary>
    public const string Text =
        "İşlem kaydedilmedi: adisyon bu arada başka bir kasada değişti. Adisyonu yenileyip " +
        "kontrol edin, sonra yeniden deneyin.";

    /// <summary>
    /// The `when` guard applies to both Paid and Closed. A zero grand total means the bill was
    /// closed without any payment, so that case must come before the general Paid/Closed arm.
    /// </summary>
    public static string For(SalesCheck check) => check.Status switch
    {
        CheckStatus.Paid or CheckStatus.Closed when check.GrandTotalKurus == 0 =>
            "İşlem kaydedilmedi: adisyon bu arada başka bir kasada ödeme alınmadan (tamamı " +
            "ikram ya da indirimle) kapatıldı. Ürün ücretlendirilecekse yeni bir adisyon açın.",
        CheckStatus.Paid or CheckStatus.Closed =>
            "İşlem kaydedilmedi: adisyon bu arada başka bir kasada ödenip kapatıldı. Geri " +
            "alınacak bir ürün varsa İşlemler'den iade yapın.",
        // Birleştirilmiş adisyon artık Merged: eski metin "bu arada değişti" diyordu; durum
        // tam olarak başka bir adisyonla birleşmektir ve birleşen adisyona gitmek gerekir.
        CheckStatus.Merged =>
            "İşlem kaydedilmedi: adisyon bu arada başka bir kasada başka bir adisyonla " +
            "birleştirildi. Birleşen adisyonu açıp yeniden deneyin.",
        CheckStatus.Cancelled =>
            "İşlem kaydedilmedi: adisyon bu arada başka bir kasada iptal edildi.",
        _ => Text
    };

    /// <summary>
    /// Her değişiklikte kendi yoklama akışı var; hepsini aynı genel mesaja sokmak, operatöre
    /// yardımcı olmaz. Hareketteki ürün adıyla ve o anda gerçekten kalan üzerinden söyler; böylece
    /// operatör isteği kendi başına düzeltebilir.
    /// </summary>
    public static string? ForItem(
        SalesCheck check, OrderItem item, ItemAdjustment action, decimal requested)
    {
        // Item messages only make sense on a bill that is still editable. Null tells the caller to
        // fall back to the status-based message from For.
        if (check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
        {
            return null;
        }

        var name = item.ProductNameSnapshot;
        if (action == ItemAdjustment.Uncomp)
        {
            // Geri alınabilecek ikram adedi ya hiç kalmadı ya da istenenden az oldu.
            if (item.CompedQuantity >= requested)
            {
                return null;
            }
            // If the comped count is above zero, only part of it can be reverted. If it is zero,
            // all comps were already reverted elsewhere.
            return item.CompedQuantity > 0
                ? $"İşlem kaydedilmedi: {name} bu arada başka bir kasada değişti; şimdi " +
                  $"{item.CompedQuantity:0.###} adedin ikramı geri alınabilir."
                : $"İşlem kaydedilmedi: {name} ikramı bu arada başka bir kasada geri alındı.";
        }

        // This is the count that can still be voided or comped. For example, Quantity 5, Voided 1
        // and Comped 2 leave 2. A request for 3 then produces a message, while a request for 2
        // returns null.
        var available = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
        if (available >= requested)
        {
            return null;
        }

        var what = action == ItemAdjustment.Void ? "iptal" : "ikram";
        if (available > 0)
        {
            return $"İşlem kaydedilmedi: {name} bu arada başka bir kasada değişti; şimdi " +
                   $"{available:0.###} adet {what} edilebilir.";
        }
        // Here nothing is left. With no comps, voids used up the whole quantity.
        if (item.CompedQuantity <= 0)
        {
            return $"İşlem kaydedilmedi: {name} bu arada başka bir kasada iptal edildi.";
        }
        // Comps exist but there are no voids, so comps used up the quantity. A void must first
        // revert the comp.
        if (item.VoidedQuantity <= 0)
        {
            return action == ItemAdjustment.Void
                ? $"İşlem kaydedilmedi: {name} bu arada başka bir kasada ikram edildi; iptal " +
                  "etmek için önce ikramı geri alın."
                : $"İşlem kaydedilmedi: {name} bu arada başka bir kasada ikram edildi.";
        }
        // Kalan adedin tamamı hem iptal hem ikram edilmiş.
        return $"İşlem kaydedilmedi: {name} bu arada başka bir kasada iptal ve ikram " +
               $"edildi; {what} edilecek adet kalmadı.";
    }
}

/// <summary>
/// Ödeme toplamı için ortak kural: etkin tutar = (Succeeded + ReversalPending) eksi İPTAL SONUCU
/// belgeleri. Dashboard/özet/kasa/payment-gate/tam-ödeme-kapaması aynı sayıyı kullanmak zorunda —
/// aksi halde iadeyle PartiallyPaid kalan adisyon için "Kaydet — kalan ₺0,00" çıkar, öyle bir
/// ödeme zaten reddedilir.
/// </summary>
internal static class CheckPaymentTotals
{
    /// <summary>Hazır Payment listesinden (iade kayıtları dahil) etkin toplam.</summary>
    public static long EffectivePaid(IEnumerable<Payment> payments)
    {
        // The sequence is materialized once because it is enumerated twice below.
        var all = payments as IReadOnlyList<Payment> ?? payments.ToList();
        // Reversal documents point at the payment they cancel. All three conditions must hold
        // before the original payment is excluded.
        var reversedIds = all
            .Where(x => x.Status == PaymentStatus.Reversed &&
                        x.ErrorCode == ReversalPairing.ReversalErrorCode &&
                        x.ReversalOfPaymentId.HasValue)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();
        // ReversalPending still counts until its reversal document exists. For example, payments
        // of 100 and 40 plus a reversal document for the 40 give 100.
        return all
            .Where(x => x.Status is PaymentStatus.Succeeded or PaymentStatus.ReversalPending)
            .Where(x => !reversedIds.Contains(x.Id))
            .Sum(x => x.AmountKurus);
    }

    public static async Task<long> EffectivePaidAsync(
        Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // The payments are only read here, so they are not tracked. The whole list, including
        // reversal records, is needed to apply the rule above.
        var payments = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == checkId)
            .ToListAsync(cancellationToken);
        return EffectivePaid(payments);
    }
}

/// <summary>Son bulut yedeğinin özeti.</summary>
/// <param name="LastAt">Yedeğin yazılma zamanı (UTC, ofsettli).</param>
/// <param name="Bytes">Yedek dosyasının boyutu.</param>
public sealed record CloudBackupInfo(DateTimeOffset LastAt, long Bytes)
{
    /// <summary>Yedeklerin gittiği dizinin yapılandırma anahtarı.</summary>
    public const string ConfigurationKey = "Cloud:BackupDirectory";

    /// <summary>Dizindeki en yeni yedek; dizin yoksa ya da boşsa null.</summary>
    public static CloudBackupInfo? Newest(string directory) => Newest(directory, out _);

    /// <summary>
    /// Dizindeki en yeni yedek; okuma hatası "yedek yok" gibi gösterilemeyeceği için dışarı
    /// verilir.
    /// </summary>
    public static CloudBackupInfo? Newest(string directory, out string? error)
        => Newest(directory, path => new DirectoryInfo(path).EnumerateFiles("bulut-*"), out error);

    /// <summary>
    /// Dosya listesinin nereden geldiğiyle (gerçek dizin, ya da takılan depolamayı taklit eden
    /// sahte enumerasyon) kurallar ayrı ayrı test edilebilsin diye ayrı bir seçenek; dışarıdan
    /// kullanılmaz.
    /// </summary>
    internal static CloudBackupInfo? Newest(
        string directory,
        Func<string, IEnumerable<FileInfo>> enumerate,
        out string? error)
    {
        error = null;
        try
        {
            // A missing directory returns null with no error. Only read failures set the error.
            if (!Directory.Exists(directory))
            {
                return null;
            }
            // File names are matched with an ordinal comparison on ".dump". MaxBy returns null for
            // an empty sequence, which becomes the "no backup" case.
            var newest = enumerate(directory)
                .Where(file => file.Name.EndsWith(".dump", StringComparison.Ordinal))
                .MaxBy(file => file.LastWriteTimeUtc);
            // LastWriteTimeUtc is already UTC, so a zero offset keeps the instant unchanged.
            return newest is null ? null : new CloudBackupInfo(
                new DateTimeOffset(newest.LastWriteTimeUtc, TimeSpan.Zero), newest.Length);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
            or System.Security.SecurityException)
        {
            // Okuma hatası yedek yok sanılmasın diye hatayı söyle.
            error = ex.GetType().Name + ": " + ex.Message;
            // Null is returned together with a non-null error, which lets callers tell a read
            // failure apart from an empty directory.
            return null;
        }
    }
}
