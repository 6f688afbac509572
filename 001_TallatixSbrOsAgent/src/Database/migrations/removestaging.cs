/*
 * Removes the TemporaryFilename and Type columns from BackupFiles and the Type column from
 * BackupDirectories, so the tables match models that no longer have these fields.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Tallatix.Sbr.OsAgent.database.migrations
{
    /// <inheritdoc />
    public partial class removestaging : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "TemporaryFilename",
                table: "BackupFiles");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "BackupFiles");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "BackupDirectories");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback restores only the columns, not their old contents: TemporaryFilename
            // returns as null on every row, and each Type column returns as 0, because a non-null
            // column added to existing rows needs a default.
            migrationBuilder.AddColumn<string>(
                name: "TemporaryFilename",
                table: "BackupFiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "BackupFiles",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "BackupDirectories",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }
    }
}
