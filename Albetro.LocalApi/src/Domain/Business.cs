namespace Albetro.LocalApi.Domain;

public sealed class Business : Entity
{
    public string Name { get; set; } = string.Empty;
    /// <summary>Stored by name, so renaming a BusinessProfile member changes stored data.</summary>
    public BusinessProfile Profile { get; set; }
    /// <summary>An IANA time zone id such as Europe/Istanbul; local dates and hours are read in it.</summary>
    public string TimeZone { get; set; } = "Europe/Istanbul";
    public bool IsActive { get; set; } = true;
}

/// <summary>A named part of the premises, such as a hall or a terrace, holding service points.</summary>
public sealed class ServiceArea : Entity
{
    public Guid BusinessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A table or other place in an area that a check can be opened on.</summary>
public sealed class ServicePoint : Entity
{
    public Guid BusinessId { get; set; }
    public Guid AreaId { get; set; }
    /// <summary>Short code unique within the business.</summary>
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ServicePointType Type { get; set; }
    /// <summary>Seats; at least 1.</summary>
    public int Capacity { get; set; } = 1;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
