/*
 * Payment command carrying a command id, a domain PaymentMethod and a whole-number AmountKurus.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record RoomPaymentRequest(Guid CommandId, PaymentMethod Method, long AmountKurus);
