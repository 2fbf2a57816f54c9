using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Albetro.LocalApi.Data.Migrations;

internal partial class AlbetroDbContextModelSnapshot : ModelSnapshot
{
}
