namespace Albetro.LocalApi.Contracts;

/// <summary>Resolve a channel issue.</summary>
public sealed record ResolveChannelIssueRequest(Guid CommandId);
