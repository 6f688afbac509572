/*
 * Filters a batch of metadata for a restore task and returns the entries, each wrapped in
 * RestoreNullObject.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestoreService;

internal interface IFilterRestore
{
    IEnumerable<RestoreNullObject<MetadataDTO>> Filter(
        RestoreTask restoreTask,
        BatchMetadataDTO batchMetadata);
}
