/*
 * Registers the AddHousekeeping migration with AlbetroDbContext through attributes, so EF Core
 * tooling can find it and order it by its identifier.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Albetro.LocalApi.Data.Migrations;

[DbContext(typeof(AlbetroDbContext))]
[Migration("20261101154448_AddHousekeeping")]
public partial class AddHousekeeping : Migration
{
    /// <summary>
    /// The parameterless constructor lets EF Core create the migration by reflection.
    /// </summary>
    public AddHousekeeping()
    {
    }
}
