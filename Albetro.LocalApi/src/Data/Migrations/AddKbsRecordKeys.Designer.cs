using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261029151734_AddKbsRecordKeys")]
    public partial class AddKbsRecordKeys : Migration
    {
        /// <summary>
        /// Both columns are nullable, so notifications written before this migration keep null.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "RecordKey",
                schema: "albetro",
                table: "kbs_notifications",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RecordFingerprint",
                schema: "albetro",
                table: "kbs_notifications",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "RecordKey",
                schema: "albetro",
                table: "kbs_notifications");

            migrationBuilder.DropColumn(
                name: "RecordFingerprint",
                schema: "albetro",
                table: "kbs_notifications");
        }
    }
}
