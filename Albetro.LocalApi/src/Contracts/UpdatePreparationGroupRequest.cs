namespace Albetro.LocalApi.Contracts;

/// <summary>PATCH /api/print/prep-groups/{id}. Sets name/sortOrder/active flag.
/// CommandId is required for offline idempotency. Client mints one per row edit in storage.js
/// so NSStatus blips and network reconnects don't double-apply.</summary>
public sealed record UpdatePreparationGroupRequest(Guid CommandId, string? Name, int SortOrder, bool IsActive);
