using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

[DbContext(typeof(AlbetroDbContext))]
[Migration("20260823103946_AddInventoryModule")]
public partial class AddInventoryModule : Migration
{
}
