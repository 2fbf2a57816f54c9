/*
 * Immutable record describing one fiscal POS catalog entry, including its default port.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record FiscalPosCatalogItemResponse(
    string Id,
    string Brand,
    string Model,
    string ConnectionType,
    int DefaultPort,
    bool IsSimulator,
    string Notes);
