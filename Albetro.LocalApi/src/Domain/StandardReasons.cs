using System.Collections.Frozen;

namespace Albetro.LocalApi.Domain;

/// <summary>The predefined reasons a cashier chooses when recording a sensitive
/// exception, so that operations can be reported by cause instead of free text
/// that never aggregates.</summary>
/// <remarks>
/// A reason stays a plain string, so free‑text reasons remain valid;
/// <see cref="Categorize"/> folds anything outside the list into
/// <see cref="Other"/>.
/// </remarks>
public static class StandardReasons
{
    /// <summary>
    /// Not part of All, so Categorize returns it only for non-standard, empty or null reasons.
    /// </summary>
    public const string Other = "Diğer";

    /// <summary>Returns the reason as given when it is one of the standard values,
    /// and <see cref="Other"/> otherwise. Accepts null.</summary>
    public static string Categorize(string? reason)
    {
        // Surrounding whitespace is ignored, so " Kampanya " categorizes as "Kampanya"; the match
        // is otherwise exact and case-sensitive.
        var value = reason?.Trim();
        return value is not null && All.Contains(value) ? value : Other;
    }

    /// <summary>
    /// Ordinal comparison makes the lookup exact to the character; a reason differing only in case
    /// or accent folds into Other.
    /// </summary>
    public static readonly FrozenSet<string> All = FrozenSet.ToFrozenSet(new[]
    {
        "Yanlış girildi",
        "Müşteri vazgeçti",
        "Mutfak hatası",
        "İşletme ikramı",
        "Uzun bekleme",
        "Müdavim müşteri",
        "Personel",
        "Kampanya",
        "Müşteri memnun kalmadı",
        "Yanlış ücret alındı",
        "Ürün verilemedi",
        "Yanlış ödeme şekli",
        "Yanlış tutar",
        "Müşteri masa değiştirdi",
        "Masalar birleşti",
        "Taşıma geri alındı",
        "Birleştirme geri alındı",
    }, StringComparer.Ordinal);
}
