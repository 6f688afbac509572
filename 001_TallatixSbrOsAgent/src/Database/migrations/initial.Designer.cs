using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Tallatix.Sbr.OsAgent.Database;

#nullable disable

namespace Tallatix.Sbr.OsAgent.database.migrations
{
    [DbContext(typeof(DatabaseContext))]
    [Migration("20240101000000_initial")]
    partial class initial
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("Tallatix.Sbr.OsAgent.Database.Models.BackupDirectory", b =>
                {
                    b.Property<string>("Path")
                        .HasColumnType("TEXT");

                    b.Property<string>("AttributesMetadata")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("LastModificationUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProtectedObjectGuid")
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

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

                    b.Property<string>("TemporaryFilename")
                        .HasColumnType("TEXT");

                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.HasKey("Path", "Filename");

                    b.ToTable("BackupFiles");
                });
#pragma warning restore 612, 618
        }
    }
}
