/*
 * Collects missing directories by GUID, processes them under a root directory, and gives back a
 * revised list of paths to back up.
 */
namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors
{
    interface IMissingParentProcessor
    {
        void SetMissingDirectory(string directoryGuid);
        Task ProcessAsync(string rootDirectory, CancellationToken cancellationToken);
        /// <summary>
        /// Returns a list built from the given paths rather than a count or flag.
        /// </summary>
        List<BackupService.DirectoryWithIncludes> GetNewPathsToBackup(List<BackupService.DirectoryWithIncludes> pathsToBackup);
    }
}
