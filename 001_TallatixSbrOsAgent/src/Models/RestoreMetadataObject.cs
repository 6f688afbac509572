/*
 * Record bundling a Guid, a last-batch flag and a MetadataDTO, compared by value.
 */
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Models;

public record RestoreMetadataObject(
    string Guid,
    bool LastBatch,
    MetadataDTO Metadata);
