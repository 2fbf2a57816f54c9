/*
 * Attributes bind this migration to AlbetroDbContext so EF Core can find it and order it by its
 * migration id.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261029081432_AddReservationGuests")]
    public partial class AddReservationGuests : Migration
    {
        /// <summary>
        /// EF Core creates the migration through this public parameterless constructor, which does
        /// no work.
        /// </summary>
        public AddReservationGuests()
        {
        }
    }
}
