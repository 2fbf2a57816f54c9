using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AlbetroDbContext))]
[Migration("20261031164304_AddChannelBookings")]
public partial class AddChannelBookings : Migration
{
}
