using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Tallatix.Sbr.OsAgent.Database;

#nullable disable

namespace Tallatix.Sbr.OsAgent.database.migrations
{
    [DbContext(typeof(DatabaseContext))]
    partial class DatabaseContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("Tallatix.Sbr.OsAgent.Database.Models.BackupDirectory", b =>
                {
                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<string>("AttributesMetadata")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("LastModificationUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProtectedObjectGuid")
                        .HasColumnType("TEXT");

                    b.HasKey("Path");

                    b.ToTable("BackupDirectories");
                });

            modelBuilder.Entity("Tallatix.Sbr.OsAgent.Database.Models.BackupFile", b =>
                {
                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<string>("Filename")
                        .HasColumnType("TEXT");

                    b.Property<string>("AttributesMetadata")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("LastModificationUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProtectedObjectGuid")
                        .HasColumnType("TEXT");

                    b.Property<long>("Size")
                        .HasColumnType("INTEGER");

                    b.HasKey("Path", "Filename");

                    b.ToTable("BackupFiles");
                });

            modelBuilder.Entity("Tallatix.Sbr.OsAgent.Database.Models.Property", b =>
                {
                    b.Property<int>("Key")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    b.ToTable("Properties");
                });
#pragma warning restore 612, 618
        }
    }
}
