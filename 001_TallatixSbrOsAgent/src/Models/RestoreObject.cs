/*
 * Bundles a restore item's guid, metadata and data stream with a last-batch flag.
 */
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Models;

public record RestoreObject(string Guid, bool LastBatch, MetadataDTO ProtectedObject, Stream Stream);
