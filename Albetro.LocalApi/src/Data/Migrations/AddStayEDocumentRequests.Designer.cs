using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

[DbContext(typeof(AlbetroDbContext))]
[Migration("20261103145218_AddStayEDocumentRequests")]
partial class AddStayEDocumentRequests
{
}
