#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Albetro.LocalApi.Data.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class AddAccommodation : Migration
{
}
