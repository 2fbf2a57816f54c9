/*
 * Settles what remains of a reservation's deposit by splitting it into an amount refunded to the
 * guest and an amount the business keeps. The request goes through access checks, field
 * validation, a refund-permission check, a replay check on its CommandId, an optimistic version
 * check, a status check and a remaining-balance check. Only then are any entities added. A refund
 * can add a cash-out movement on an open shift, and a kept amount adds an income check. Both add
 * deposit entries. The first entry added reuses the request's CommandId, the reservation version
 * is bumped once, and the work is finished through SaveDepositAsync.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints {
    /// <summary>
    /// Amounts are in kuruş. RefundKurus and KeepKurus may both be set in one call, but at least
    /// one must be above zero.
    /// </summary>
    public static async Task<IResult> SettleDepositAsync(Guid reservationId, Guid businessId, SettleDepositRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken) {
        var (failure, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (failure is not null) {
            return failure;
        }

        // Validation errors are collected per field and returned together as one validation
        // problem, instead of failing on the first error.
        var fieldErrors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) {
            fieldErrors["commandId"] = ["commandId zorunludur."];
        }

        if (request.ExpectedVersion < 1) {
            fieldErrors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        }

        if (request.RefundKurus < 0 || request.RefundKurus > MaxDepositKurus) {
            fieldErrors["refundKurus"] = ["İade tutarı geçersizdir."];
        }

        if (request.KeepKurus < 0 || request.KeepKurus > MaxDepositKurus) {
            fieldErrors["keepKurus"] = ["Kalan tutar geçersizdir."];
        }

        if (request.RefundKurus == 0 && request.KeepKurus == 0) {
            fieldErrors["refundKurus"] = ["İade edilecek ya da işletmede kalacak tutarı yazın."];
        }

        // A refund method is only required when something is refunded, and it must be one of
        // DepositMethods.
        if (request.RefundKurus > 0
            && (request.RefundMethod is not { } refundMethod || !DepositMethods.Contains(refundMethod))) {
            fieldErrors["refundMethod"] = ["İade nakit, kart ya da havaleyle yapılır."];
        }

        // The length is measured after trimming. A null note makes the comparison false, so it
        // passes.
        if (request.Note?.Trim().Length > 200) {
            fieldErrors["note"] = ["Not en çok 200 karakter olur."];
        }

        if (fieldErrors.Count > 0) {
            return Results.ValidationProblem(fieldErrors);
        }

        if (principal.IsWebUser) {
            return Forbidden("Kaporayı resepsiyon ekranından kapatın.");
        }

        // Only refunds need the Refunds permission from the business policy. A keep-only
        // settlement needs just the Reception access checked by the guard.
        if (request.RefundKurus > 0
            && !(await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken)).Allows(principal.Role, Permission.Refunds)) {
            return Forbidden("Kapora iadesini iade yetkisi olan biri yapar (varsayılanda Sahip ve Yönetici).");
        }

        // A repeated CommandId is handed to DepositReplayAsync before the reservation is read or
        // changed. Any non-null result is returned as is.
        var replay = await DepositReplayAsync(request.CommandId, reservationId, principal, db, cancellationToken);
        if (replay is not null) {
            return replay;
        }

        var reservation = await db.Reservations.SingleOrDefaultAsync(
            x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null) {
            return Results.NotFound();
        }

        // A stale ExpectedVersion returns the reservation's current deposit state with the Changed
        // response, and nothing is written.
        if (reservation.Version != request.ExpectedVersion) {
            var current = await DepositsResponseAsync(reservation, principal, db, cancellationToken);
            return Changed("Rezervasyon", current);
        }

        var keepsDeposit = request.KeepKurus > 0;
        // Keeping money is only allowed once the stay is cancelled, a no-show or checked out.
        // Refunds are not limited by status.
        if (keepsDeposit && reservation.Status is not (ReservationStatus.Cancelled or ReservationStatus.NoShow or ReservationStatus.CheckedOut)) {
            return Results.Conflict(new { message = "Kapora işletmede ancak iptal edilen, gelmeyen ya da çıkışı yapılan rezervasyonda kalır; konaklama sürerken kapora oda hesabında düşülür." });
        }

        var totals = await RoomDeposits.TotalsAsync(reservation.Id, db, cancellationToken);
        // For example, with 50000 remaining, refund 30000 plus keep 25000 gives 55000, which is
        // more than 50000, so the request is rejected.
        if (request.RefundKurus + request.KeepKurus > totals.RemainingKurus) {
            return Results.Conflict(new {
                message = totals.RemainingKurus == 0
                    ? "Bu rezervasyonda kapatılacak kapora kalmadı."
                    : $"Kalan kapora {RoomDeposits.Money(totals.RemainingKurus)}; iade ve işletmede kalan toplamı bunu aşamaz.",
                remainingKurus = totals.RemainingKurus
            });
        }

        // SingleAsync throws if the reservation's room row is missing.
        var room = await db.Rooms.AsNoTracking().SingleAsync(x => x.Id == reservation.RoomId, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var note = Clean(request.Note);
        // Read and flipped by NextCommandId, so only one entry gets the request's CommandId.
        var first = true;
        CashShift? shift = null;

        if (request.RefundKurus > 0) {
            CashMovement? movement = null;
            // A cash movement is only made for a cash refund that names a shift. A cash refund
            // without CashShiftId still records the deposit entry, with no shift or movement.
            if (request.RefundMethod == PaymentMethod.Cash && request.CashShiftId is { } shiftId) {
                shift = await OpenShiftAsync(businessId, shiftId, db, cancellationToken);
                if (shift is null) {
                    return ShiftNotOpen();
                }

                var shiftTotals = await CashShiftService.CalculateTotalsAsync(shift, db, cancellationToken);
                // With 20000 expected in the drawer, a 25000 cash refund is rejected.
                if (request.RefundKurus > shiftTotals.ExpectedCashKurus) {
                    return Results.Conflict(new { message = $"{shift.RegisterName} kasasında beklenen nakit {RoomDeposits.Money(shiftTotals.ExpectedCashKurus)}; nakit iade bunu aşamaz." });
                }

                // The movement gets its own new version-7 id rather than the request's CommandId.
                movement = new CashMovement {
                    BusinessId = businessId,
                    CashShiftId = shift.Id,
                    CreatedByUserId = principal.UserId,
                    CommandId = Guid.CreateVersion7(),
                    Type = CashMovementType.CashOut,
                    AmountKurus = request.RefundKurus,
                    Reason = MovementReason("Kapora iadesi", room, reservation),
                    OccurredAt = now
                };
                db.CashMovements.Add(movement);
            }

            db.ReservationDeposits.Add(new ReservationDeposit {
                BusinessId = businessId, ReservationId = reservation.Id, CommandId = NextCommandId(),
                Type = DepositEntryType.Refunded, AmountKurus = request.RefundKurus, Method = request.RefundMethod,
                Note = note, CreatedByUserId = principal.UserId, OccurredAt = now,
                CashShiftId = shift?.Id, CashMovementId = movement?.Id
            });
        }

        Guid? keptCheckId = null;
        if (request.KeepKurus > 0) {
            var billing = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            // The reason label follows the status. CheckedOut falls through to the last label.
            var reason = reservation.Status == ReservationStatus.Cancelled ? "iptal"
                : reservation.Status == ReservationStatus.NoShow ? "gelmedi"
                : "artan kapora";
            var kept = RoomDeposits.AddIncomeCheck(db, reservation, room, billing, request.KeepKurus,
                $"{reservation.GuestName} • {reason}", now);
            // The income check's id is stored on the kept entry and in the audit payload.
            keptCheckId = kept.Id;
            db.ReservationDeposits.Add(new ReservationDeposit {
                BusinessId = businessId, ReservationId = reservation.Id, CommandId = NextCommandId(),
                Type = DepositEntryType.Kept, AmountKurus = request.KeepKurus, Note = note,
                CreatedByUserId = principal.UserId, OccurredAt = now, IncomeCheckId = kept.Id
            });
        }

        // Bumped once per settlement, however many entries were added.
        reservation.Version++;
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.deposit_settled", "Reservation", reservation.Id,
            new { reservation.GuestName, RoomNumber = room.Number, RefundKurus = request.RefundKurus, Method = request.RefundMethod?.ToString(), KeptKurus = request.KeepKurus, Register = shift?.RegisterName, KeptCheckId = keptCheckId });
        // A waiting document request for this reservation is made due now, so its retry picks up
        // the changed deposit.
        var demand = await db.EDocumentRequests.SingleOrDefaultAsync(x => x.ReservationId == reservation.Id && x.Status == EDocumentRequestStatus.Waiting, cancellationToken);
        if (demand is not null) {
            demand.NextAttemptAt = DateTimeOffset.UtcNow;
        }

        // Everything above is only added to or changed on the context; no save call happens before
        // this line.
        return await SaveDepositAsync(reservation, principal, db, cancellationToken);

        // The first entry added takes the request's CommandId, and later ones get fresh ids. With
        // both a refund of 10000 and a keep of 5000, the refund entry gets the request id and the
        // kept entry a new one.
        Guid NextCommandId() {
            if (!first) {
                return Guid.CreateVersion7();
            }

            first = false;
            return request.CommandId;
        }
    }
}
