/*
 * Immutable discount request record; the approver ID and PIN default to null when omitted.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ApplyDiscountRequest(Guid CommandId, int ExpectedCheckVersion, long DiscountKurus, string Reason, Guid? ApproverUserId = null, string? ApproverPin = null);
