/*
 * Defines the business creation request and a response record whose From method copies each field
 * of a Business entity into the response.
 */
using System.ComponentModel.DataAnnotations;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// TimeZone defaults to Europe/Istanbul when the caller leaves it out.
/// </summary>
public sealed record CreateBusinessRequest(Guid CommandId, string Name, BusinessProfile Profile, string TimeZone = "Europe/Istanbul");

public sealed record BusinessResponse(Guid Id, string Name, BusinessProfile Profile, string TimeZone, bool IsActive, DateTimeOffset CreatedAt)
{
    public static BusinessResponse From(Business business) => new(business.Id, business.Name, business.Profile, business.TimeZone, business.IsActive, business.CreatedAt);
}
