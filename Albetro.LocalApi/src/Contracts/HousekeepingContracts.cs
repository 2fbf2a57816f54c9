using System.ComponentModel.DataAnnotations;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Payload pour changer l'état ménage d'une chambre.
/// </summary>
public sealed record ChangeRoomHousekeepingRequest
{
    /// <summary>
    /// Nouveau statut ménage : Dirty (à nettoyer), InProgress (en cours), Clean (propre), Inspected (contrôlé).
    /// </summary>
    [Required]
    public HousekeepingStatus Status { get; init; }

    /// <summary>
    /// Note facultative.
    /// </summary>
    [MaxLength(500)]
    public string? Note { get; init; }

    /// <summary>
    /// Drapeau "Ne pas déranger" du client.
    /// </summary>
    public bool DoNotDisturb { get; init; }

    /// <summary>
    /// Version courante attendue (optimistic concurrency).
    /// </summary>
    public int? ExpectedVersion { get; init; }
}

/// <summary>
/// Current housekeeping state of one room. Version is the value a client sends back as
/// ExpectedVersion in ChangeRoomHousekeepingRequest. GuestRequestedAt and GuestRequestNote come
/// last with null defaults, so callers that build this positionally can leave them out.
/// </summary>
public sealed record RoomHousekeepingResponse(
    HousekeepingStatus Status,
    DateTimeOffset ChangedAt,
    string? ChangedBy,
    bool DoNotDisturb,
    int Version,
    DateTimeOffset? GuestRequestedAt = null,
    string? GuestRequestNote = null);

/// <summary>
/// Payload pour marquer une chambre hors service.
/// </summary>
public sealed record ChangeRoomMaintenanceRequest
{
    /// <summary>Date de début (incluse).</summary>
    [Required]
    public DateOnly StartDate { get; init; }

    /// <summary>Date de fin (exclue). Null = indisponibilité indéfinie.</summary>
    public DateOnly? EndDate { get; init; }

    /// <summary>Motif obligatoire.</summary>
    [Required]
    [MaxLength(1000)]
    public string Reason { get; init; } = default!;

    /// <summary>True pour activer (défaut), false pour désactiver sans supprimer.</summary>
    public bool Active { get; init; } = true;
}

/// <summary>
/// One maintenance period of a room. StartDate is included and EndDate is excluded, as in the
/// request. A null EndDate means the room is out of service with no end date. Active false marks a
/// period that is switched off but kept, not deleted.
/// </summary>
public sealed record RoomMaintenanceResponse(Guid Id, DateOnly StartDate, DateOnly? EndDate, string Reason, bool Active, string? CreatedBy);

/// <summary>
/// Chambre avec son état ménage (vue gestion).
/// </summary>
public sealed record HousekeepingRoomResponse(
    Guid RoomId,
    string Number,
    string? Name,
    Guid BlockId,
    string BlockName,
    HousekeepingStatus Status,
    string Priority,
    bool ArrivesToday,
    bool Occupied,
    bool DepartsToday,
    bool DoNotDisturb,
    DateTimeOffset ChangedAt,
    string? ChangedBy,
    int Version,
    DateTimeOffset? GuestRequestedAt = null,
    string? GuestRequestNote = null);
