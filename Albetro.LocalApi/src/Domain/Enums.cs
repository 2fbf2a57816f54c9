namespace Albetro.LocalApi.Domain;

// Enums stored through HasConversion<string>() keep their member names in the database, in
// filters, check constraints and raw SQL ('Open', 'CheckedIn', 'Queued' ...), so a member must
// not be renamed. The first member is the value a new row gets when the code sets none.

public enum BusinessProfile
{
    Unknown,
    Restaurant,
    Cafe,
    CoastalCamp,
}

public enum UserRole
{
    Owner,
    Manager,
    Cashier,
    Waiter,
    Kitchen,
    Technician,
    Housekeeper,
    Admin,
}

/// <summary>What a role may do; stored by name in BusinessSettings.RolePermissionsJson.</summary>
public enum Permission
{
    Orders,
    Payments,
    CashShift,
    KitchenDisplay,
    WaiterDisplay,
    Management,
    Technical,
    Reports,
    Reception,
    Housekeeping,
    EDocuments,
    SoftwareUpdate,
    VoidItems,
    CompItems,
    Discounts,
    Refunds,
    MergeChecks,
    VoidItemsWithApproval,
    CompItemsWithApproval,
    DiscountsWithApproval,
    RefundsWithApproval,
    MergeChecksWithApproval,
    VoidItemsApprover,
    CompItemsApprover,
    DiscountsApprover,
    RefundsApprover,
    MergeChecksApprover,
}

public enum SensitiveOperation
{
    VoidItems,
    CompItems,
    Discounts,
    Refunds,
    MergeChecks,
}

/// <summary>How a user may run a sensitive operation: not at all, alone, or with an approver.</summary>
public enum OperationMode
{
    Denied,
    Self,
    WithApproval,
}

/// <summary>The item change a check conflict message describes.</summary>
public enum ItemAdjustment
{
    Void,
    Comp,
    Uncomp,
}

public enum CashRegisterMode
{
    PerDevice,
    /// <summary>One register shared by every device (CashRegisterScope.IsShared).</summary>
    Shared,
}

public enum ServicePointType
{
    Table,
}

public enum SalesChannel
{
    Table,
    Takeaway,
    QuickSale,
    Room,
}

public enum CheckStatus
{
    Open,
    PaymentPending,
    PartiallyPaid,
    Paid,
    Closed,
    Cancelled,
    Merged,
    Split,
}

public enum OrderStatus
{
    Draft,
    Submitted,
    InPreparation,
    Ready,
    Served,
    Completed,
    Cancelled,
}

public enum PreparationTicketStatus
{
    Submitted,
    InPreparation,
    Ready,
    Served,
    Cancelled,
}

public enum PaymentMethod
{
    Cash,
    Card,
    BankTransfer,
    Deposit,
}

public enum PaymentStatus
{
    Created,
    Pending,
    Succeeded,
    Failed,
    Cancelled,
    OutcomeUnknown,
    ReversalPending,
    Reversed,
}

public enum CashShiftStatus
{
    Open,
    Closed,
}

public enum CashMovementType
{
    CashIn,
    CashOut,
}

public enum PrinterRole
{
    Check,
    Kitchen,
}

public enum PrinterAssignmentStatus
{
    PendingConfirmation,
    Confirmed,
    Failed,
}

public enum PrintJobType
{
    TestPage,
    CheckReceipt,
    KitchenOrder,
    KitchenCancellation,
    KitchenNoteUpdate,
    BillRequest,
    RefundReceipt,
}

public enum PrintJobStatus
{
    Queued,
    Processing,
    Spooled,
    RetryWait,
    Failed,
    OutcomeUnknown,
    Cancelled,
}

public enum PrintAttemptOutcome
{
    Succeeded,
    Failed,
    OutcomeUnknown,
}

public enum EDocumentRequestStatus
{
    /// <summary>Ready to be sent to Central.</summary>
    Waiting,
    /// <summary>Accepted by Central and waiting for the integrator's answer.</summary>
    Queued,
    Issued,
    Rejected,
    Cancelled,
}

public enum ReservationStatus
{
    Reserved,
    Confirmed,
    CheckedIn,
    CheckedOut,
    Cancelled,
    NoShow,
}

public enum HousekeepingStatus
{
    Clean,
    Dirty,
    Inspect,
    Maintenance,
    OutOfOrder,
}

public enum RoomGuestRequestKind
{
    Cleaning,
    Order,
}

public enum RoomGuestRequestStatus
{
    Open,
    Done,
    Cancelled,
}

public enum NightPriceSource
{
    Plan,
    Special,
    ManualNight,
    Channel,
}

public enum DepositEntryType
{
    Received,
    Refunded,
    Kept,
}

public enum GuestDocumentType
{
    TurkishId,
    Passport,
    ResidencePermit,
}

public enum GuestGender
{
    Male,
    Female,
}

public enum KbsSystem
{
    Jandarma,
    Emniyet,
}

public enum KbsNotificationKind
{
    CheckIn,
    CheckOut,
    Cancel,
    Update,
}

public enum KbsNotificationStatus
{
    Pending,
    Sent,
    Failed,
    Resolved,
}

/// <summary>How the KBS service answered one send.</summary>
public enum KbsSendOutcome
{
    Sent,
    Rejected,
    Unavailable,
}

/// <summary>
/// The kind of a channel manager message. Only a cancellation is handled apart; whether any other
/// message creates or changes a stay depends on whether the booking is already known.
/// </summary>
public enum ChannelBookingKind
{
    New,
    Modified,
    Cancelled,
}

public enum ChannelIssueReason
{
    UnmappedRoomType,
    NoRoom,
    StayingGuestChanged,
    ClosedBooking,
    UnknownBooking,
    InvalidBooking,
}

public enum ChannelIssueStatus
{
    Open,
    Resolved,
}
