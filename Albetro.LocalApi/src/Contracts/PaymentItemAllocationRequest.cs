/*
 * Immutable request pairing an order item id with a decimal, possibly fractional, quantity.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record PaymentItemAllocationRequest(Guid OrderItemId, decimal Quantity);
