/*
 * Requests to void or comp a quantity of an order item, each with a command id, expected version,
 * reason and optional approver id and PIN.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record VoidOrderItemRequest(
    [Required] Guid CommandId,
    [Range(1, int.MaxValue)] int ExpectedCheckVersion,
    [Range(0.0001, 999999.9999)] decimal Quantity,
    [Required, StringLength(500)] string Reason,
    Guid? ApproverUserId = null,
    [StringLength(10)] string? ApproverPin = null);

public sealed record CompOrderItemRequest(
    [Required] Guid CommandId,
    [Range(1, int.MaxValue)] int ExpectedCheckVersion,
    [Range(0.0001, 999999.9999)] decimal Quantity,
    [Required, StringLength(500)] string Reason,
    Guid? ApproverUserId = null,
    [StringLength(10)] string? ApproverPin = null);
