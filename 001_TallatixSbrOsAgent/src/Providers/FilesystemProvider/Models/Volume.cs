/*
 * Immutable record describing one filesystem volume, compared for equality by all six fields.
 */
namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;

public record Volume( string Guid, string Label, string Path, string FilesystemType, ulong Capacity, ulong Used );
