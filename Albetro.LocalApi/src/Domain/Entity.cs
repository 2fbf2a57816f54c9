namespace Albetro.LocalApi.Domain;

/// <summary>
/// Base of every stored row: a client-side key and the two timestamps AlbetroDbContext stamps on
/// save (CreatedAt and UpdatedAt on insert, UpdatedAt on update).
/// </summary>
public abstract class Entity
{
    /// <summary>
    /// Set when the object is made, so a new row's id can be referenced before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
