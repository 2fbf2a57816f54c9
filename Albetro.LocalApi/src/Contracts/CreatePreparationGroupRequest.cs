namespace Albetro.LocalApi.Contracts;

/// <summary>POST /api/print/prep-groups. CommandId, name required.</summary>
public sealed record CreatePreparationGroupRequest(Guid CommandId, string? Name, int SortOrder = 0);
