/*
 * Adds a nullable WebEmail column to albetro.app_users and a filtered unique index on BusinessId
 * plus WebEmail, and Down removes both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
///<inheritdoc />
[DbContext(typeof(AlbetroDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261106102233_AddUserWebEmail")]
public partial class AddUserWebEmail : Microsoft.EntityFrameworkCore.Migrations.Migration
{
/// <inheritdoc />
protected override void Up(MigrationBuilder migrationBuilder)
{
migrationBuilder.AddColumn<string>(
name: "WebEmail",
schema: "albetro",
table: "app_users",
type: "character varying(254)",
maxLength: 254,
nullable: true);

// The filter leaves users without a WebEmail out of the index, so any number may lack one, while
// each non-null address can appear once per BusinessId.
migrationBuilder.CreateIndex(
name: "IX_app_users_BusinessId_WebEmail",
schema: "albetro",
table: "app_users",
columns: new[] { "BusinessId", "WebEmail" },
unique: true,
filter: "\"WebEmail\" IS NOT NULL");
}

/// <inheritdoc />
protected override void Down(MigrationBuilder migrationBuilder)
{
// The index goes first because it covers the column dropped next.
migrationBuilder.DropIndex(
name: "IX_app_users_BusinessId_WebEmail",
schema: "albetro",
table: "app_users");

migrationBuilder.DropColumn(
name: "WebEmail",
schema: "albetro",
table: "app_users");
}
}
}
