/*
 * One record of the BackupFiles set, identified by the Path and Filename pair; the two metadata
 * strings may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Tallatix.Sbr.OsAgent.Database.Models;

[SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Global")]
public class BackupFile
{
    public required string Path { get; init; }

    public required string Filename { get; init; }

    public long Size { get; init; }

    public DateTime LastModificationUtc { get; init; }

    public string? AttributesMetadata { get; init; }

    public string? ProtectedObjectGuid { get; init; }
}
