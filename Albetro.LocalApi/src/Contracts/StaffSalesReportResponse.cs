namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Personel bazlı satış (raporlar sayfasının personel sekmesinden, yerel API). <see cref="UserId"/>
/// null => etiketsiz grup — çağıran tarafta (yerel istemci) "eski (personelsiz)". Aralıkta hiç
/// satışı olmayanlar dönmez; <c>CheckCount</c>'a göre azalan sıralı.
/// </summary>
/// <param name="UserId">null → etiketsiz grup.</param>
/// <param name="ServedOrderCount">Bu personelin hazır/servis saatini paylaşan toplam sipariş sayısı (0 = yok).</param>
/// <param name="AverageServeSeconds">Hazır→servis ortalama (saniye); null = veri yok.</param>
public sealed record StaffSalesReportResponse(
    Guid? UserId,
    string? Name,
    int CheckCount,
    long NetKurus,
    int ServedOrderCount = 0,
    int? AverageServeSeconds = null,
    int VoidCount = 0,
    long VoidedKurus = 0,
    int CompCount = 0,
    long CompedKurus = 0);
