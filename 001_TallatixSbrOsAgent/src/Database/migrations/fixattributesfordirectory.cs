/*
 * Schema change that lets BackupDirectories.AttributesMetadata hold null, matching the nullable
 * string on the directory model, and that can be reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Tallatix.Sbr.OsAgent.database.migrations
{
    /// <inheritdoc />
    public partial class fixattributesfordirectory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only nullability changes; the column keeps its TEXT type and existing values.
            migrationBuilder.AlterColumn<string>(
                name: "AttributesMetadata",
                table: "BackupDirectories",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting makes the column required again, with an empty string as its default for
            // the non-null column.
            migrationBuilder.AlterColumn<string>(
                name: "AttributesMetadata",
                table: "BackupDirectories",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true);
        }
    }
}
