using Microsoft.EntityFrameworkCore.Migrations;

namespace Albetro.LocalApi.Data.Migrations;

public partial class AddRoomGuestQr : Migration
{
}
