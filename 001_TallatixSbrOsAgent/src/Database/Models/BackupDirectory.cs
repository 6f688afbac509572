/*
 * One record of the BackupDirectories set, identified by Path alone; attributes metadata and
 * protected-object GUID may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Tallatix.Sbr.OsAgent.Database.Models;

[SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Global")]
public class BackupDirectory
{
    public required string Path { get; init; }

    public DateTime LastModificationUtc { get; init; }

    public string? AttributesMetadata { get; init; }

    public string? ProtectedObjectGuid { get; init; }
}
