using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261030005938_AddGuestDepartureAndRegisteredName")]
    public partial class AddGuestDepartureAndRegisteredName : Migration
    {
    }
}
