using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

[DbContext(typeof(AlbetroDbContext))]
[Migration("20261026213141_AddCheckEqualSplits")]
public partial class AddCheckEqualSplits : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable with a default of false, so existing split rows get false when the column
        // is added and need no backfill.
        migrationBuilder.AddColumn<bool>(
            name: "IsEqualSplit",
            table: "splits",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Nullable, so splits outside an equal division keep null; 36 characters is the maximum
        // stored length.
        migrationBuilder.AddColumn<string>(
            name: "EqualSplitGroupId",
            table: "splits",
            type: "character varying(36)",
            maxLength: 36,
            nullable: true);
    }

    /// <summary>
    /// Dropping these columns discards any equal-split flags and group identifiers already stored.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "IsEqualSplit",
            table: "splits");

        migrationBuilder.DropColumn(
            name: "EqualSplitGroupId",
            table: "splits");
    }
}
