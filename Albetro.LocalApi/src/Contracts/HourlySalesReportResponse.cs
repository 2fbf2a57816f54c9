namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Saatlik satış dağılımı (raporlar sayfasının saatlik ısı haritası). <c>Hour</c> 0..23;
/// saatler aralıktaki TÜM günler üzerinden biriktirilip <c>CheckCount=0</c> olanlar gizlenir +
/// saat artan.
/// </summary>
public sealed record HourlySalesReportResponse(
    int Hour,
    int CheckCount,
    long NetKurus);
