using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace Albetro.LocalApi.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AlbetroDbContext))]
[Migration("20261106000843_AddFrontAccountingClosing")]
public partial class AddFrontAccountingClosing : Migration
{
}
