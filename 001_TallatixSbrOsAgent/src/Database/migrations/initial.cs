using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Tallatix.Sbr.OsAgent.database.migrations
{
    /// <summary>
    /// First shape of the catalog, with the staging columns that "remove staging" drops later.
    /// </summary>
    public partial class initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "BackupDirectories",
                columns: table => new
                {
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    LastModificationUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AttributesMetadata = table.Column<string>(type: "TEXT", nullable: false),
                    ProtectedObjectGuid = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BackupDirectories", x => x.Path);
                });

            migrationBuilder.CreateTable(
                name: "BackupFiles",
                columns: table => new
                {
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Filename = table.Column<string>(type: "TEXT", nullable: false),
                    Size = table.Column<long>(type: "INTEGER", nullable: false),
                    LastModificationUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AttributesMetadata = table.Column<string>(type: "TEXT", nullable: true),
                    ProtectedObjectGuid = table.Column<string>(type: "TEXT", nullable: true),
                    TemporaryFilename = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BackupFiles", x => new { x.Path, x.Filename });
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BackupDirectories");

            migrationBuilder.DropTable(
                name: "BackupFiles");
        }
    }
}
