/*
 * Maps one channel room type code to a local room type within a business.
 */
namespace Albetro.LocalApi.Domain;

public sealed class ChannelRoomTypeMap : Entity
{
    public Guid BusinessId { get; set; }
    public string ChannelRoomTypeCode { get; set; } = string.Empty;
    public Guid RoomTypeId { get; set; }
}
