/*
 * Keeps a fixed, in-memory list of supported POS models, each with a default connection type, a
 * default port and a simulator flag, and lets callers look an entry up by its string id. Find
 * scans the list for the first entry whose Id equals the given id, or returns null. IsKnown only
 * reports whether Find found an entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Albetro.LocalApi.Services.Fiscal;

/// <summary>
/// DefaultPort is 0 for the Serial entries and for the simulator entry, and 4001 for the other
/// Ethernet entries.
/// </summary>
public sealed record FiscalPosCatalogEntry(
    string Id,
    string Brand,
    string Model,
    FiscalPosConnectionType DefaultConnection,
    int DefaultPort,
    bool IsSimulator,
    string Notes);

/// <summary>
/// Desteklenen POS modelleri: marka, model, varsayılan bağlantı türü ve port.
/// Listenin ilk kaydı, fiziksel cihaz olmadan denemek için yerleşik simülatördür.
/// </summary>
public static class FiscalPosCatalog
{
    /// <summary>
    /// The first catalog entry uses this constant as its Id, so Find(SimulatorId) returns the
    /// built-in simulator.
    /// </summary>
    public const string SimulatorId = "albetro-sim";

    /// <summary>
    /// Every Id in the list is distinct, so Find matches at most one entry and the list order does
    /// not affect lookups.
    /// </summary>
    public static readonly IReadOnlyList<FiscalPosCatalogEntry> Entries =
    [
        new(SimulatorId, "Albetro", "GMP-3 Simülatör (test)", FiscalPosConnectionType.Ethernet, 0, true,
            "Fiziksel cihaz olmadan bağlantı/ödeme akışını denemek için yerleşik simülatör."),
        new("ingenico-move5000", "Ingenico", "Move/5000", FiscalPosConnectionType.Ethernet, 4001, false,
            "GMP-3 kablolu/kablosuz. Cihaz yetkili servisçe eşleştirilmelidir."),
        new("ingenico-desk5000", "Ingenico", "Desk/5000", FiscalPosConnectionType.Ethernet, 4001, false,
            "GMP-3 Ethernet. Cihaz yetkili servisçe eşleştirilmelidir."),
        new("verifone-x990", "Verifone", "X990", FiscalPosConnectionType.Ethernet, 4001, false,
            "GMP-3 Ethernet. Cihaz yetkili servisçe eşleştirilmelidir."),
        new("hugin-nova", "Hugin", "Nova", FiscalPosConnectionType.Ethernet, 4001, false,
            "GMP-3 Ethernet. Cihaz yetkili servisçe eşleştirilmelidir."),
        new("profilo-pxr", "Profilo", "PXR", FiscalPosConnectionType.Serial, 0, false,
            "GMP-3 seri/USB. Cihaz yetkili servisçe eşleştirilmelidir."),
        new("beko-300tr", "Beko", "300 TR", FiscalPosConnectionType.Serial, 0, false,
            "GMP-3 seri/USB. Beko için ayrıca yerel SDK yolu da mevcuttur."),
        new("pax-e500", "PAX", "E500", FiscalPosConnectionType.Ethernet, 4001, false,
            "GMP-3 Ethernet. Cihaz yetkili servisçe eşleştirilmelidir."),
        new("token-flexi", "Token", "Flexi", FiscalPosConnectionType.Ethernet, 4001, false,
            "GMP-3 Ethernet. Cihaz yetkili servisçe eşleştirilmelidir."),
    ];

    /// <summary>
    /// A null id returns null without scanning. The match uses string ==, which is ordinal and
    /// case-sensitive, so "Albetro-Sim" does not find "albetro-sim".
    /// </summary>
    public static FiscalPosCatalogEntry? Find(string? id)
        => id is null ? null : Entries.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Returns false for null and for any id that is not in the list.
    /// </summary>
    public static bool IsKnown(string? id) => Find(id) is not null;
}
