/*
 * Immutable equal-split result: head count, start balance and grand total as long integers.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CheckEqualSplitResponse(int People, long StartBalanceKurus, long GrandTotalKurus);
