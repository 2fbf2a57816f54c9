/*
 * Response record naming a register shift, when it was opened and by whom.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record DepositCashRegisterResponse(Guid ShiftId, string RegisterName, DateTimeOffset OpenedAt, string OpenedByName);
