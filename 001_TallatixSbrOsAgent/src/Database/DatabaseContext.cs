/*
 * Maps backup files, backup directories and properties onto SQLite through a connection supplied
 * by the caller. Each configuration of the context reuses that connection rather than opening a
 * new one. It sets the keys that identify each record and keeps migration history under a custom
 * table name.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Migrations.Internal;
using Tallatix.Sbr.OsAgent.Database.Models;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Database;

public class DatabaseContext : DbContext
{
    /// <summary>
    /// Applied migrations are recorded in this table instead of Entity Framework's default history
    /// table.
    /// </summary>
    public const string HistoryTableName = "MigrationsHistory";

    private readonly ILogger _logger;
    private readonly DbConnection _connection;

    public DbSet<BackupFile> BackupFiles { get; init; }

    public DbSet<BackupDirectory> BackupDirectories { get; init; }

    public DbSet<Property> Properties { get; init; }

    public DatabaseContext(ILogger logger, DbConnection connection)
    {
        _logger = logger;
        _connection = connection;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite(_connection, x =>
        {
            x.MigrationsHistoryTable(HistoryTableName);
        });
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The composite key lets one Filename appear under several paths, but only once per Path.
        modelBuilder.Entity<BackupFile>().HasKey(nameof(BackupFile.Path), nameof(BackupFile.Filename));
        modelBuilder.Entity<BackupDirectory>().HasKey(nameof(BackupDirectory.Path));
        modelBuilder.Entity<Property>().HasKey(nameof(Property.Key));
    }
}
