namespace Albetro.LocalApi.Contracts;

/// <summary>Body reporting the result of a channel booking.</summary>
public sealed record CentralChannelBookingResultRequest(string Status, string? Message);
