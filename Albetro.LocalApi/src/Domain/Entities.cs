/*
 * Defines the persisted records for per-business settings, users and their sessions, paired
 * terminals, and the accommodation side: rooms, guest requests, maintenance spans, period prices,
 * reservation nights, deposits, guests and KBS records. Each entity carries a BusinessId, and
 * money is held as long values in the Kurus-named fields. The classes hold data and initializer
 * defaults only, so the rules around these rows live in the code that loads and saves them.
 */
namespace Albetro.LocalApi.Domain;

/// <summary>
/// Holds the feature switches and device settings for one BusinessId. The initializers give a
/// freshly constructed row its defaults: theme "Light", kitchen and waiter displays on, and the
/// customer display and the other uninitialized bools off.
/// </summary>
public sealed class BusinessSettings : Entity
{
    public Guid BusinessId { get; set; }
    public string? Iban { get; set; }
    public string? AccountHolder { get; set; }
    public string? BankName { get; set; }
    public string UiTheme { get; set; } = "Light";
    public bool KitchenDisplayEnabled { get; set; } = true;
    public bool WaiterDisplayEnabled { get; set; } = true;
    public bool CustomerDisplayEnabled { get; set; }
    public bool BekoX30Enabled { get; set; }
    public CashRegisterMode CashRegisterMode { get; set; }

    /// <summary>Başlangıç rehberi henüz tamamlanmamışsa null.</summary>
    public DateTimeOffset? SetupCompletedAt { get; set; }
    /// <summary>
    /// Defaults to 15. The name gives the unit as minutes, and nothing in this class bounds the
    /// value.
    /// </summary>
    public int OrderDelayMinutes { get; set; } = 15;

    /// <summary>
    /// Garson rolünün yetki matrisi, RolePermissionPolicy.ToJson metin biçiminde
    /// (Owner yetkileri hiçbir zaman buna dahil edilmez).
    /// </summary>
    public string? RolePermissionsJson { get; set; }

    /// <summary>Garsonun adisyon satırına uygulayabileceği en yüksek yüzde (0-100).</summary>
    public int? MaxDiscountPercent { get; set; }
    public bool InventoryEnabled { get; set; }
    public bool RecipeEnabled { get; set; }
    public bool OrderAlertsEnabled { get; set; }
    public bool StockAlertsEnabled { get; set; }
    public bool AccommodationEnabled { get; set; }

    /// <summary>
    /// Defaults to 12, read as an hour of the day by its name. It is a plain int with no range
    /// check here.
    /// </summary>
    public int CheckOutHour { get; set; } = 12;

    /// <summary>Gecelik fiyatın KDV bileşeni, on binde birimiyle; varsayılan %10.</summary>
    public int AccommodationVatBasisPoints { get; set; } = 1000;

    /// <summary>Gecelik fiyatın konaklama vergisi bileşeni; varsayılan %2.</summary>
    public int AccommodationTaxBasisPoints { get; set; } = 200;
    /// <summary>
    /// RoomQrEnabled defaults off, while the cleaning and order switches below it default on. The
    /// three are independent bools with no coupling in this class.
    /// </summary>
    public bool RoomQrEnabled { get; set; }
    public bool RoomQrCleaningEnabled { get; set; } = true;
    public bool RoomQrOrdersEnabled { get; set; } = true;
    public string? ReceiptFooter { get; set; }

    /// <summary>Tüm satışların paylaştığı hızlı not havuzu (JSON dizi).</summary>
    public string? QuickNotes { get; set; }
    public bool NightChargesEnabled { get; set; }
    public bool GuestIdentityRequired { get; set; }
    public bool BlindCashCount { get; set; }
    public bool FiscalPosEnabled { get; set; }
    /// <summary>
    /// The connection type is free text defaulting to "Ethernet". FiscalPosPort stays 0 and the
    /// host and ids stay null until they are assigned.
    /// </summary>
    public string FiscalPosConnectionType { get; set; } = "Ethernet";
    public string? FiscalPosDeviceId { get; set; }
    public string? FiscalPosHost { get; set; }
    public int FiscalPosPort { get; set; }
    public string? FiscalPosTerminalSerial { get; set; }
    public string? FiscalPosMerchantId { get; set; }
    public string? FiscalPosTerminalId { get; set; }
}

/// <summary>
/// The null! initializer only silences the nullable warning, so a new AppUser holds a null Username
/// until one is assigned. DisplayName and PinHash start as empty strings.
/// </summary>
public sealed class AppUser : Entity
{
    public Guid BusinessId { get; set; }
    public string Username { get; set; } = null!;
    public string DisplayName { get; set; } = string.Empty;
    public string PinHash { get; set; } = string.Empty;
    public bool IsSystemAdmin { get; set; }
    public bool IsBusinessOwner { get; set; }
    public UserRole Role { get; set; }
    /// <summary>
    /// IsActive and IsDeleted are separate flags, with DeletedAt as a nullable timestamp beside
    /// them. Nothing in this class keeps the three in step.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>Yönetici web erişimi için işletme kullanıcısının e-postası.</summary>
    public string? WebEmail { get; set; }

    /// <summary>Birleşik PIN koruması; kasa ve garson doğrulamaları ayrı sayaç tutmaz.</summary>
    public int FailedPinAttempts { get; set; }
    /// <summary>
    /// Together with FailedPinAttempts, the last failure time and LockedUntil hold the PIN lockout
    /// state. LockedUntil stays null when no lock is set.
    /// </summary>
    public DateTimeOffset? LastFailedPinAt { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }

    public string? SensitiveOverridesJson { get; set; }
}

/// <summary>
/// LastSeenAt defaults to construction time in UTC. ExpiresAt has no initializer, and RevokedAt
/// stays null until it is assigned.
/// </summary>
public sealed class AppSession : Entity
{
    public Guid BusinessId { get; set; }
    public Guid UserId { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Both default to empty strings rather than null, so a session created without terminal data
    /// still carries non-null values.
    /// </summary>
    public string TerminalId { get; set; } = string.Empty;
    public string TerminalName { get; set; } = string.Empty;
}

/// <summary>
/// CentralTerminalId, DeviceKeyHash, PairedAt and the validation fields are all nullable, so a
/// terminal row can exist before its pairing data is filled in.
/// </summary>
public sealed class Terminal : Entity
{
    public Guid BusinessId { get; set; }
    public Guid? CentralTerminalId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TerminalCode { get; set; } = string.Empty;
    public string? DeviceKeyHash { get; set; }
    public DateTimeOffset? PairedAt { get; set; }
    public DateTimeOffset? LastValidatedAt { get; set; }
    public string? LastValidationError { get; set; }
    public bool IsActive { get; set; } = true;
    public bool CustomerDisplayEnabled { get; set; }
    public string? CustomerDisplayId { get; set; }
}

/// <summary>
/// Keeps both a free-text RoomType and an optional RoomTypeId. Capacity defaults to 2 and SortOrder
/// to 0.
/// </summary>
public sealed class Room : Entity
{
    public Guid BusinessId { get; set; }
    public Guid BlockId { get; set; }
    public string Number { get; set; } = string.Empty;

    public string? Name { get; set; }

    public string? RoomType { get; set; }

    public int Capacity { get; set; } = 2;

    public Guid? RoomTypeId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Misafir odası QR'ı; null iken oda QR ile açılmaz.</summary>
    public string? GuestQrCode { get; set; }

    public HousekeepingStatus HousekeepingStatus { get; set; }
    public DateTimeOffset HousekeepingChangedAt { get; set; } = DateTimeOffset.UtcNow;
    public Guid? HousekeepingChangedByUserId { get; set; }

    /// <summary>
    /// Starts at 1 like Version but is a separate int, kept beside the housekeeping status and its
    /// change stamp.
    /// </summary>
    public int HousekeepingVersion { get; set; } = 1;

    public DateOnly? DoNotDisturbDate { get; set; }
    public int Version { get; set; } = 1;
}

/// <summary>
/// Every request carries non-nullable room, reservation and command ids. OrderId and the two
/// closing fields are nullable.
/// </summary>
public sealed class RoomGuestRequest : Entity
{
    public Guid BusinessId { get; set; }
    public Guid RoomId { get; set; }
    public Guid ReservationId { get; set; }

    public RoomGuestRequestKind Kind { get; set; }
    public RoomGuestRequestStatus Status { get; set; }
    public string? Note { get; set; }
    public Guid? OrderId { get; set; }

    public Guid CommandId { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public Guid? ClosedByUserId { get; set; }
}

/// <summary>
/// Odanın arızalı olduğu tarih aralığı. EndDate null'sa arıza sürüyordur.
/// </summary>
public sealed class RoomMaintenance : Entity
{
    public Guid BusinessId { get; set; }
    public Guid RoomId { get; set; }
    public string Reason { get; set; } = string.Empty;

    public DateOnly StartDate { get; set; }

    /// <summary>null ise tamir sürüyordur.</summary>
    public DateOnly? EndDate { get; set; }
    public Guid? CreatedByUserId { get; set; }

    /// <summary>
    /// EndedAt and EndedByUserId record a timestamp and a user separately from EndDate, which holds
    /// only a date.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
    public Guid? EndedByUserId { get; set; }
}

/// <summary>
/// Links a period id and a room type id to a nightly price stored as a long.
/// </summary>
public sealed class RatePeriodPrice : Entity
{
    public Guid BusinessId { get; set; }
    public Guid PeriodId { get; set; }
    public Guid RoomTypeId { get; set; }

    public long NightlyPriceKurus { get; set; }
}

public sealed class ReservationNight : Entity
{
    public Guid BusinessId { get; set; }
    public Guid ReservationId { get; set; }

    public DateOnly NightDate { get; set; }

    /// <summary>
    /// PriceKurus is nullable, so a night row can exist without a price.
    /// </summary>
    public long? PriceKurus { get; set; }
    public NightPriceSource PriceSource { get; set; }

    /// <summary>
    /// OrderItemId and PostedAt are both nullable and have no default.
    /// </summary>
    public Guid? OrderItemId { get; set; }
    public DateTimeOffset? PostedAt { get; set; }
}

public sealed class ReservationDeposit : Entity
{
    public Guid BusinessId { get; set; }
    public Guid ReservationId { get; set; }
    public Guid CommandId { get; set; }
    public DepositEntryType Type { get; set; }
    /// <summary>
    /// AmountKurus is a long and Method is nullable. OccurredAt defaults to construction time in
    /// UTC, and the cash shift, cash movement and income check links are optional Guids.
    /// </summary>
    public long AmountKurus { get; set; }
    public PaymentMethod? Method { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
    public Guid CreatedByUserId { get; set; }
    public Guid? CashShiftId { get; set; }
    public Guid? CashMovementId { get; set; }
    public Guid? IncomeCheckId { get; set; }
}

public sealed class ReservationGuest : Entity
{
    public Guid BusinessId { get; set; }
    public Guid ReservationId { get; set; }
    public int SortOrder { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    /// <summary>
    /// Nationality is a plain string that defaults to "TR" when no other value is assigned.
    /// </summary>
    public string Nationality { get; set; } = "TR";
    public GuestDocumentType DocumentType { get; set; }
    public string? DocumentNumber { get; set; }

    public string? FatherName { get; set; }
    public string? MotherName { get; set; }
    public DateOnly? BirthDate { get; set; }
    public string? BirthPlace { get; set; }

    public GuestGender? Gender { get; set; }

    public DateTimeOffset? IdentityPurgedAt { get; set; }
    public DateTimeOffset? DepartedAt { get; set; }
}

/// <summary>
/// Keeps only a PasswordSetAt timestamp and no password value.
/// </summary>
public sealed class KbsConnection : Entity
{
    public Guid BusinessId { get; set; }
    public KbsSystem System { get; set; }
    public string FacilityCode { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public bool Enabled { get; set; }
    public DateTimeOffset? PasswordSetAt { get; set; }
}

public sealed class KbsNotification : Entity
{
    public Guid BusinessId { get; set; }
    public Guid ReservationId { get; set; }
    public Guid ReservationGuestId { get; set; }
    public KbsNotificationKind Kind { get; set; }
    public KbsNotificationStatus Status { get; set; }
    /// <summary>
    /// Attempts starts at 0, and NextAttemptAt defaults to the object's construction time in UTC.
    /// </summary>
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public string? RemoteReference { get; set; }
    public DateTimeOffset? SentAt { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// RecordKey, RecordFingerprint and RegisteredName are nullable strings with no default.
    /// </summary>
    public string? RecordKey { get; set; }

    public string? RecordFingerprint { get; set; }

    public string? RegisteredName { get; set; }
}
