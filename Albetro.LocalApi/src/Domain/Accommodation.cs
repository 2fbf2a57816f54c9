namespace Albetro.LocalApi.Domain;

/// <summary>A group of rooms, such as a building or a floor.</summary>
public sealed class RoomBlock : Entity
{
    public Guid BusinessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public int Version { get; set; } = 1;
}

public sealed class RoomType : Entity
{
    public Guid BusinessId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Base nightly price in kuruş; null when the type has none.</summary>
    public long? NightlyPriceKurus { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public int Version { get; set; } = 1;
}

/// <summary>A date range with its own nightly prices per room type (RatePeriodPrice rows).</summary>
public sealed class RatePeriod : Entity
{
    public Guid BusinessId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Both days belong to the period; EndDate may equal StartDate.</summary>
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public int Version { get; set; } = 1;
}
