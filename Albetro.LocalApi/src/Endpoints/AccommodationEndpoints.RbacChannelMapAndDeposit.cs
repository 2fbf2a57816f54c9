/*
 * Implements two minimal-API handlers for accommodation. One replaces a business's room-type
 * mappings for one sales channel. The other records an advance deposit against a reservation. Both
 * handlers first require a session and then an RBAC permission, and they return the error result
 * as soon as either check fails. The mapping handler validates its input, then hands the sanitized
 * rows to the channel sync service. The deposit handler checks the amount against the
 * reservation's remaining balance and writes the deposit inside a serializable transaction. After
 * the commit it appends an audit event, refreshes projections and returns the payment status.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Hotels;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Services.RoomDeposits;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Checks run in a fixed order and each one returns on failure, so only the first failing rule
    /// is reported as a ValidationProblem keyed by its field; success returns 200 with whatever
    /// SyncMapRowsAsync yields.
    /// </summary>
    public static async Task<IResult> UpdateChannelRoomTypeMap(
        Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth,
        CancellationToken cancellationToken, UpdateChannelRoomTypeMapRequest? request)
    {
        var (error, sessionPrincipal) = await auth.RequireSessionAsync(context.Request, cancellationToken);
        if (error != null) return error;
        // The null-forgiving operator relies on RequireSessionAsync always returning a principal
        // whenever it returns no error.
        var mapPermissionDenied = await RbacGate.RequirePermissionAsync(
            db, sessionPrincipal!.UserId, RbacGate.ChannelsEdit, cancellationToken);
        if (mapPermissionDenied != null) return mapPermissionDenied;
        // A missing body is replaced by a default-constructed request, so the checks below run
        // against its defaults instead of failing on null.
        request ??= new UpdateChannelRoomTypeMapRequest();
        // The business needs at least one active room type; a business whose room types are all
        // inactive is rejected before the channel is looked at.
        if (!(await db.RoomTypes.AnyAsync(x => x.BusinessId == businessId && x.IsActive, cancellationToken)))
        {
            return TypedResults.ValidationProblem(Errors.Of("businessId", "Aktif bir oda tipi bulunamadı."));
        }
        // A null result means the channel type is not accepted, and from here on only the
        // normalized value is used for lookup and sync.
        var channelType = ChannelRoomTypeSet.Normalize(request.ChannelType);
        if (channelType == null)
        {
            return TypedResults.ValidationProblem(Errors.Of("channelType", ChannelRoomTypeSet.ErrorSuffix));
        }
        // The channel must already be registered for this business with exactly the normalized
        // provider type.
        var mapChannelExists = await db.Channels.AnyAsync(
            x => x.BusinessId == businessId && x.ProviderType == channelType, cancellationToken);
        if (!mapChannelExists)
        {
            return TypedResults.ValidationProblem(Errors.Of("channelType", "Onaylanmamış kanal türü — önce kanal eklenmelidir."));
        }
        // Labels are null-coalesced to empty and trimmed before validation, so a whitespace-only
        // or null label becomes "" and fails the blank check; room type ids pass through as
        // received.
        var sanitizedMappings = request.Mappings.ToList().Select(x => new ChannelRoomTypeMappingResponse(x.InternalRoomTypeId, (x.ExternalLabel ?? "").Trim())).ToArray();
        // Length is measured after trimming, so "  Deluxe  " counts as 6 characters, and a
        // 201-character label is rejected while 200 passes.
        if (
            sanitizedMappings.Any(
                x => string.IsNullOrWhiteSpace(x.ExternalLabel) || x.ExternalLabel!.Length > 200
            )
        )
        {
            // Re-finds the first offending entry only to report its length in the message; a blank
            // label reports 0.
            var receivedType = sanitizedMappings.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.ExternalLabel) || x.ExternalLabel!.Length > 200);
            return TypedResults.ValidationProblem(Errors.Of(
                    "mappings",
                    // Length in chars, not UTF-8 bytes; the size guard
                    // caps request payloads so oversized values can't
                    // reach this handler.
                    $"Dış sistem oda tipi adı zorunlu ve en fazla 200 karakter olmalıdır (GelenDeğer uzunluk: {(receivedType?.ExternalLabel)?.Length ?? 0})."
                )
            );
        }
        // The sync service receives the trimmed labels, not the raw request values.
        return TypedResults.Ok(
            await ChannelsEndpoints.ChannelRoomTypeSwitchService.SyncMapRowsAsync(
                db,
                businessId,
                channelType,
                sanitizedMappings,
                cancellationToken
            )
        );
    }

    /// <summary>
    /// Results: session/permission errors as returned, 400 for a bad amount, 404 for an unknown
    /// reservation, 409 for settled, cancelled or over-collected reservations, 500 when the room is
    /// missing, 201 with the payment status on success.
    /// </summary>
    public static async Task<IResult> SettleDeposit(
        Guid reservationId,
        Guid businessId,
        SettleDepositRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken
    )
    {
        var (error, sessionPrincipal) = await auth.RequireSessionAsync(context.Request, cancellationToken);
        if (error != null) return error;
        var depositSettleDenied = await RbacGate.RequirePermissionAsync(
            db, sessionPrincipal!.UserId, RbacGate.AccommodationDepositSettle, cancellationToken);
        if (depositSettleDenied != null) return depositSettleDenied;
        // Read without tracking, and the result may be null when the business has no settings row;
        // it is passed on as-is to the e-document rule and the display formatting.
        var businessSettings = await db
            .BusinessSettings.AsNoTracking()
            .FirstOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        var depositEdocRule = MinibarSideEffects.ResolveDepositEdocumentRule(businessSettings);
        // Zero and negative amounts are rejected; together with the next check the accepted range
        // is 0 < Amount ≤ Cons.MaxMoneyAmount.
        if (request.Amount <= 0)
        {
            return TypedResults.ValidationProblem(Errors.Of(
                    "amount",
                    "Tutar sıfırdan büyük olmalıdır (ön ödeme tahsil edilmez)."
                )
            );
        }
        if (request.Amount > Cons.MaxMoneyAmount)
        {
            return TypedResults.ValidationProblem(Errors.Of(
                    "amount",
                    $"Tutar şu aralığı aşamaz: 0 < Amount ≤ {Cons.MaxMoneyAmount.ToString("N0",CultureInfo.InvariantCulture)}."
                )
            );
        }
        // Already-settled or cancelled reservations cannot receive new deposits.
        var reservationDepositSettle = await db.Reservations.FirstOrDefaultAsync(
            x => x.Id == reservationId && x.BusinessId == businessId,
            cancellationToken
        );
        // The query is filtered by business as well, so a reservation id from another business
        // also yields 404.
        if (reservationDepositSettle == null)
        {
            return TypedResults.NotFound(EndpointSupport.NotFoundNote("Reservation"));
        }
        // This check runs before the Cancelled check, so a cancelled reservation that also has
        // PaymentSettledAt set is reported as settled.
        if (reservationDepositSettle.Status == "CheckedOut" || reservationDepositSettle.PaymentSettledAt != null)
        {
            return TypedResults.Conflict(Errors.Conflict(
                ConflictCodes.ReservationSettled,
                "Rezervasyon ödemesi kesinleşmiş; ön ödeme alınamaz (capture). Yeni bir düzeltme işlemi icin yonetici girisi gerekir."
            ));
        }
        if (reservationDepositSettle.Status == "Cancelled")
        {
            return TypedResults.Conflict(Errors.Conflict(
                ConflictCodes.InvalidReservationStatus,
                "İptal edilmiş rezervasyon için ön ödeme alınamaz."
            ));
        }
        // The balance is computed before the new deposit exists, so it reflects only previously
        // recorded amounts.
        var depositBalanceBefore = await RoomDepositCalculator.CalculateAsync(
            db,
            businessId,
            reservationId,
            cancellationToken
        );
        // Over-collection guard (effective balance ≤ 0). Once the balance is
        // already ≤ 0, a new deposit creates a refund liability.
        // Limit: the remaining balance before the operation
        // (amount*100).
        var amount100 = (long)Math.Round(request.Amount * 100m, MidpointRounding.AwayFromZero);
        // The request amount is compared in hundredths rounded away from zero: 150.255 becomes
        // 15025.5 and then 15026.
        var balanceForeignBefore = BalanceMathHelpers.ToLongForeign(depositBalanceBefore.Remaining);
        // When CancelledWithPenalty is set this message is skipped, leaving the next comparison to
        // decide.
        if (
            !depositBalanceBefore.CancelledWithPenalty
            && balanceForeignBefore <= 0L
        )
        {
            return TypedResults.Conflict(Errors.Conflict(
                ConflictCodes.OverCollection,
                "Bu rezervasyon için kapatılacak bir bakiye yok; ekstra ön ödeme alınamaz. Fazla tutar iadesi için ödeme listesi/fia-cp-refund akışı kullanılmalıdır."
            ));
        }
        // An amount equal to the remaining balance passes; only a strictly larger one is rejected.
        if (amount100 > balanceForeignBefore)
        {
            // Both figures in the message go through DisplayOutstanding with the business
            // settings; the requested amount is rounded to two decimals before formatting.
            var remainingDisplayDeposit = MinibarSideEffects.OutstandingMonetary.DisplayOutstanding(
                depositBalanceBefore.Remaining,
                businessSettings
            );
            return TypedResults.Conflict(Errors.Conflict(
                ConflictCodes.OverCollection,
                $"Ön ödeme ({MinibarSideEffects.OutstandingMonetary.DisplayOutstanding((long)Math.Round((request.Amount * 100m), MidpointRounding.AwayFromZero) / 100m, businessSettings)}) kalan bakiyeden ({remainingDisplayDeposit}) fazla; fazlalık için önce iade/refund geldirin."
            ));
        }
        // A reservation pointing at a room that no longer exists is treated as a server error, not
        // a client error.
        var depositRoom = await db.Rooms.FirstOrDefaultAsync(
            x => x.Id == reservationDepositSettle.RoomId,
            cancellationToken
        );
        if (depositRoom == null)
            return TypedResults.Problem("Reservation's room not found.", statusCode: StatusCodes.Status500InternalServerError);
        // The effective clock honours request.SimulatedDate; it supplies the e-document file name
        // and the projection date, while the deposit stamp below uses the real UTC time.
        var depositTime = await ClientSimulation.EffectiveClockYmdAsync(
            db,
            businessId,
            request.SimulatedDate,
            cancellationToken
        );
        // Picks an open shift, one with no ClosedAt and a status other than closed; when none
        // exists the deposit is saved with a null ShiftId.
        var depositOpenShift = await db.CashShifts.FirstOrDefaultAsync(
            x =>
                x.BusinessId == businessId
                && x.ClosedAt == null
                && x.Status != CashShiftTransitionGuard.StatusClosed,
            cancellationToken
        );
        var depositShiftId = depositOpenShift?.Id;
        // Keep deposits.shift_id aligned with the room_must_be_clean flag.
        if (depositOpenShift != null)
        {
            // The shift totals are taken before the new deposit is added; the flag change is
            // tracked and goes out with the SaveChangesAsync below.
            var depositShiftTotals = await CashShiftCalculator.CalculateAsync(
                db,
                businessId,
                depositOpenShift.Id,
                cancellationToken
            );
            depositOpenShift.RoomMustBeClean = depositShiftTotals.RoomMustBeCleanFlag;
        }
        // Tx is opened BEFORE the deposit row is constructed so the update
        // stamp can be set atomically inside the same commit as the row insert.
        await using var depositTransaction = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            cancellationToken
        );
        // Immediately after starting the tx, a second settle for the same
        // reservation is cleanly rejected with Conflict.
        var depositReservationLocked = await EndpointSupport.LockReservationIfCurrentAsync(
            db, reservationId, cancellationToken
        );
        // Returning here leaves the transaction uncommitted, and await using disposes it, so
        // neither the deposit nor the shift flag is written.
        if (depositReservationLocked is not null)
            return depositReservationLocked;
        // Kind is always Advance, and Amount stores the unrounded request value even though the
        // balance checks used rounded hundredths.
        var deposit = new Deposit
        {
            BusinessId = businessId,
            RoomId = reservationDepositSettle.RoomId,
            ReservationId = reservationId,
            ShiftId = depositShiftId,
            Amount = request.Amount,
            Kind = DepositKind.Advance,
            PaymentMethod = request.PaymentMethod,
        };
        db.Deposits.Add(deposit);
        var depositBusinessNow = DateTimeOffset.UtcNow;
        // The actor comes from HttpContext.Items, not from sessionPrincipal; when the item is
        // absent the stamp and ledger get a null operator.
        var depositActor = context.Items[RecorderEvents.SessionPrincipalItemKey] as SessionPrincipal;
        // Payer attribution (which person paid — a walk-in guest, or a third
        // party who is not the reservation holder). If PayerGuestId is left
        // empty, the reservation's GuestId is used (backward compatible).
        var depositPayerRecord = EndpointSupport.ResolvePayer(
            reservationDepositSettle,
            request.PayerGuestId,
            request.PayerName);
        // A payer error also returns before SaveChangesAsync, inside the uncommitted transaction,
        // so the added deposit is discarded.
        if (depositPayerRecord.Error is not null)
            return depositPayerRecord.Error;
        deposit.GuestId = depositPayerRecord.GuestId;
        deposit.PayerName = depositPayerRecord.PayerName;
        deposit.Stamp(businessNow: depositBusinessNow, operatorUserId: depositActor?.UserId);
        // Called before the save, inside the open transaction, with the same context and the
        // already stamped deposit.
        ReservationLedgerRecorder.EmitDepositLedger(db, "DepositCreated", deposit, depositActor);
        // Recorded so the audit event can report whether an e-document was queued.
        bool depositEdocWasEnqueued = false;
        // Both rule values allow enqueueing, and ShouldEnqueueDepositEdoc must also accept this
        // deposit; any other rule value never enqueues.
        if (
            depositEdocRule
                is MinibarSideEffects.DepositEdocumentRule.EnqueueOnlineDeposit
                    or MinibarSideEffects.DepositEdocumentRule.AlwaysEnqueue
            && MinibarSideEffects.ShouldEnqueueDepositEdoc(
                deposit
            )
        )
        {
            depositEdocWasEnqueued = true;
            // The file name is derived from the effective clock, so a simulated date changes it.
            await MinibarSideEffects.EnqueueDepositEdocumentAsync(
                db,
                businessId,
                deposit.Id,
                MinibarSideEffects.DepositEdocFileName(depositTime.Clock),
                cancellationToken
            );
        }
        await db.SaveChangesAsync(cancellationToken); // flushes the deposit row (settled wasn't touched);
        // Commit follows the flush, so the deposit, ledger, shift flag and any e-document entry
        // commit together.
        await depositTransaction.CommitAsync(cancellationToken);
        // The payment method and kind are stored as enum names, not numbers.
        var depositEventProps = new Dictionary<string, object?>
        {
            ["amount"] = request.Amount,
            ["paymentMethod"] = request.PaymentMethod.ToString(),
            ["roomId"] = deposit.RoomId,
            ["kind"] = deposit.Kind.ToString(),
            ["edoc"] = depositEdocWasEnqueued,
        };
        // The audit append ignores the request's cancellation, and it is awaited before the
        // refresh calls below use the same context.
        await TransactionalAuditOutbox.AppendEventAsync(
            db,
            businessId,
            AuditEventTypes.ReservationDepositCreated,
            context.Request.Path,
            reservationId: reservationId,
            properties: depositEventProps,
            actor: depositActor,
            cancellationToken: CancellationToken.None);
        // Post-commit refresh — the projection must see the new Deposit row.
        await ReservationSettlementProjectionService.RefreshAsync(
            db,
            businessId,
            reservationId,
            DateOnly.FromDateTime(depositTime.Clock.Date),
            CancellationToken.None
        );
        // Balance changes can flip ActionFlags on ReservationWindowService.
        await ReservationWindowService.RefreshCheckoutActionFlagsAsync(
            db,
            businessId,
            reservationId,
            CancellationToken.None
        );
        // The Location header is built from the ids. The body is built after both refreshes, so it
        // reflects the new deposit.
        return TypedResults.Created(
            $"/api/businesses/{businessId}/reservations/{reservationId}/deposits/{deposit.Id}",
            await ReservationSettlementProjectionService.BuildPaymentStatusResponseAsync(
                db,
                businessId,
                reservationId,
                CancellationToken.None
            )
        );
    }
}
