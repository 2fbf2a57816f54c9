using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
[DbContext(typeof(AlbetroDbContext))]
    /// <inheritdoc />
    [Migration("20261104233759_AddFrontAccounting")]
    public partial class AddFrontAccounting : Migration
    {
    }
}
