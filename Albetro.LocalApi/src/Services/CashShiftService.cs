using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Finds the cash register a request works on and its open shift, and folds a shift's cash
/// ledger into its totals. In PerDevice mode every device keeps its own register, named after the
/// session's terminal; in Shared mode all devices work on the business's one server register.
/// </summary>
public sealed class CashShiftService(SessionAuthService sessionAuth)
{
    // The CashShift defaults name the single server register used when no register is named.
    private const string SharedRegisterId = "legacy-server";
    private const string SharedRegisterName = "Albetro Server";
    private const string ServerDeviceMode = "Server";
    private const string TerminalDeviceMode = "Terminal";

    public async Task<CashRegisterScope> ResolveScopeAsync(
        HttpContext context,
        Guid businessId,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // A business without a settings row uses the default, PerDevice.
        var mode = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.CashRegisterMode)
            .SingleOrDefaultAsync(cancellationToken);
        if (mode != CashRegisterMode.PerDevice)
            return new CashRegisterScope(SharedRegisterId, SharedRegisterName, ServerDeviceMode, true);

        var deviceMode = TerminalActivationService.IsRemoteTerminal(context) ? TerminalDeviceMode : ServerDeviceMode;
        var name = string.IsNullOrWhiteSpace(principal.TerminalName) ? principal.TerminalId : principal.TerminalName;
        return new CashRegisterScope(principal.TerminalId, name, deviceMode, false);
    }

    /// <summary>
    /// The open shift of the request's register, or null. With forUpdate the shift is tracked so
    /// the caller can change and save it.
    /// </summary>
    public async Task<CashShift?> GetCurrentForDeviceAsync(
        HttpContext context,
        Guid businessId,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken,
        bool forUpdate = false)
    {
        var scope = await ResolveScopeAsync(context, businessId, principal, db, cancellationToken);
        var shifts = forUpdate ? db.CashShifts : db.CashShifts.AsNoTracking();
        return await shifts.SingleOrDefaultAsync(
            x => x.BusinessId == businessId && x.DeviceMode == scope.DeviceMode
                 && x.RegisterId == scope.RegisterId && x.Status == CashShiftStatus.Open,
            cancellationToken);
    }

    /// <summary>Every shift of the request's register, open or closed, untracked.</summary>
    public async Task<IQueryable<CashShift>> HistoryForDeviceAsync(
        HttpContext context,
        Guid businessId,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var scope = await ResolveScopeAsync(context, businessId, principal, db, cancellationToken);
        return db.CashShifts.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.DeviceMode == scope.DeviceMode && x.RegisterId == scope.RegisterId);
    }

    /// <summary>
    /// The shift a cash payment, refund or reversal lands in. With forceStaffName it is the shift
    /// the signed-in staff member opened, wherever it was opened; otherwise the open shift of the
    /// request's register. A business that has never opened a shift works without one; otherwise
    /// a missing open shift refuses the operation.
    /// </summary>
    public async Task<CashShiftResolution> ResolveForCashOperationAsync(
        HttpContext context,
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken,
        bool forceStaffName = false)
    {
        var principal = await sessionAuth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
            return new CashShiftResolution(null, null, StatusCodes.Status401Unauthorized, "Oturum gerekli.");

        var shift = forceStaffName
            ? await db.CashShifts.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.OpenedByUserId == principal.UserId && x.Status == CashShiftStatus.Open)
                .OrderByDescending(x => x.OpenedAt)
                .FirstOrDefaultAsync(cancellationToken)
            : await GetCurrentForDeviceAsync(context, businessId, principal, db, cancellationToken);
        if (shift is not null)
            return new CashShiftResolution(shift, principal, null, null);

        if (!await db.CashShifts.AsNoTracking().AnyAsync(x => x.BusinessId == businessId, cancellationToken))
            return new CashShiftResolution(null, principal, null, null);

        return new CashShiftResolution(null, principal, StatusCodes.Status409Conflict, forceStaffName
            ? $"{principal.DisplayName} adına açık kasa yok; nakit işlemden önce kasayı açın."
            : "Bu kasada açık vardiya yok; nakit işlemden önce kasayı açın.");
    }

    /// <summary>
    /// Live totals of a shift from its cash payments and movements. A reversal paired with its
    /// sale counts as a reversal; any other reversed row, refunds included, counts as a refund.
    /// Expected cash = opening + sales + tips + cash in − cash out − refunds − reversals.
    /// </summary>
    public static async Task<CashShiftTotals> CalculateTotalsAsync(
        CashShift shift,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var payments = await db.Payments.AsNoTracking()
            .Where(x => x.CashShiftId == shift.Id && x.Method == PaymentMethod.Cash)
            .ToListAsync(cancellationToken);
        // The sale a reversal points at may belong to an earlier shift; it is read only to pair.
        var targetIds = payments.Where(x => x.ReversalOfPaymentId is not null)
            .Select(x => x.ReversalOfPaymentId!.Value).ToList();
        var targets = await db.Payments.AsNoTracking()
            .Where(x => targetIds.Contains(x.Id))
            .ToListAsync(cancellationToken);
        var paired = ReversalPairing.PairedIds(payments.Concat(targets).DistinctBy(x => x.Id)
            .Select(x => (x.Id, x.Status, x.ErrorCode, x.ReversalOfPaymentId)));
        var rows = payments.Select(x => new CashPaymentRow(
            x.Status, x.AmountKurus, x.TipKurus, paired.Contains(x.Id),
            x.Status == PaymentStatus.Reversed && x.ErrorCode == ReversalPairing.ReversalErrorCode)).ToList();
        var movements = await db.CashMovements.AsNoTracking()
            .Where(x => x.CashShiftId == shift.Id)
            .Select(x => new CashMovementRow(x.Type, x.AmountKurus))
            .ToListAsync(cancellationToken);

        var sales = rows.Where(x => x.Status is PaymentStatus.Succeeded or PaymentStatus.ReversalPending).ToList();
        var salesKurus = sales.Sum(x => x.AmountKurus);
        var tipsKurus = sales.Sum(x => x.TipKurus);
        var reversalsKurus = rows.Where(x => x.IsReversal && x.Paired).Sum(x => x.AmountKurus + x.TipKurus);
        var refundsKurus = rows.Where(x => x.Status == PaymentStatus.Reversed && !(x.IsReversal && x.Paired))
            .Sum(x => x.AmountKurus + x.TipKurus);
        var cashInKurus = movements.Where(x => x.Type == CashMovementType.CashIn).Sum(x => x.AmountKurus);
        var cashOutKurus = movements.Where(x => x.Type == CashMovementType.CashOut).Sum(x => x.AmountKurus);
        return new CashShiftTotals(
            salesKurus,
            refundsKurus,
            tipsKurus,
            cashInKurus,
            cashOutKurus,
            shift.OpeningCashKurus + salesKurus + tipsKurus + cashInKurus - cashOutKurus - refundsKurus - reversalsKurus,
            reversalsKurus);
    }
}
