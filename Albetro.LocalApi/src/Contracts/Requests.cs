using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Requests (inputs) for the Local API.
///
/// Conventions:
///   - Monetary amounts are integer kurus (AmountKurus, RefundKurus, KeepKurus).
///   - Every mutating request carries the aggregate's version in
///     ExpectedVersion.
/// </summary>

public sealed record ReceiveDepositRequest(
    Guid CommandId,
    int ExpectedVersion,
    long AmountKurus,
    PaymentMethod Method,
    Guid? CashShiftId = null,
    string? Note = null);

/// <summary>
/// Settles a deposit by splitting it into a refunded part and a kept part, both in whole kurus.
/// RefundMethod is nullable, so a settlement with no refund can omit it. ExpectedVersion must match
/// the reservation's current version.
/// </summary>
public sealed record SettleDepositRequest(
    Guid CommandId,
    int ExpectedVersion,
    long RefundKurus,
    PaymentMethod? RefundMethod,
    long KeepKurus,
    Guid? CashShiftId = null,
    string? Note = null);
