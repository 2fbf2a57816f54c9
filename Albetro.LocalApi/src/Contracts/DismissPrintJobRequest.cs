namespace Albetro.LocalApi.Contracts;

/// <summary>Optional body for POST /api/print/dismiss. ActorLabel is the cashier label, if any.</summary>
public sealed record DismissPrintJobRequest(Guid CommandId, string? ActorLabel);
