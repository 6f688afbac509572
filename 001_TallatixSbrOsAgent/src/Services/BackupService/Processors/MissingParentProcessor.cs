/*
 * Turns folders reported missing on the server into paths to back up again. Callers add directory
 * guids through SetMissingDirectory, then call ProcessAsync with the root value, then
 * GetNewPathsToBackup with the configured includes. ProcessAsync climbs from each guid through
 * parent records in the local database while the server also lacks the parent, and keeps only the
 * highest missing folders. It then deletes those folders' records, with everything under them,
 * from the local database and stores their paths with nested ones removed. GetNewPathsToBackup
 * maps those paths onto the includes and clears them, so each set of missing paths is handed out
 * once.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Database.Models;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Services.Server;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors;

internal class MissingParentProcessor : IMissingParentProcessor
{
    private readonly ITaskProcessingContext _taskContext;
    private readonly IServerService _serverService;

    /// <summary>
    /// Guids flagged as missing. FindMissingParentsUpToRootAsync replaces them with their highest
    /// missing ancestors, and RemoveAndReturnMissingPathsAsync empties the set.
    /// </summary>
    private readonly HashSet<string> _missingDirectoriesGuids = [];
    /// <summary>
    /// Unix-style paths left by ProcessAsync for GetNewPathsToBackup, which clears them after use.
    /// </summary>
    private List<string> _missingPaths = [];
    /// <summary>
    /// Value set by ProcessAsync. GetParentGuidAsync returns it as the parent guid of top-level
    /// folders, and IsFolderMissingOnServerAsync always reports it as present.
    /// </summary>
    private string? _rootDirectory;

    public MissingParentProcessor(IServerService serverService, ITaskProcessingContext taskContext)
    {
        _serverService = serverService;
        _taskContext = taskContext;
    }

    public void SetMissingDirectory(string directoryGuid)
    {
        _missingDirectoriesGuids.Add(directoryGuid);
    }

    public async Task ProcessAsync(string rootDirectory, CancellationToken cancellationToken)
    {
        _rootDirectory = rootDirectory;
        // With nothing flagged, no database or server calls are made.
        if (_missingDirectoriesGuids.Count <= 0)
        {
            await Task.Yield();
            return;
        }

        // The walk must run before the removal step, because removal reads the guids that the walk
        // leaves in the set.
        _missingPaths = await BenchmarkHelper.TimeMeasureAsync(_taskContext.Logger, nameof(MissingParentProcessor),
            nameof(ProcessAsync), "processing missing parents", async () =>
            {
                await FindMissingParentsUpToRootAsync(cancellationToken);
                return await RemoveAndReturnMissingPathsAsync(cancellationToken);
            });
    }

    public List<BackupService.DirectoryWithIncludes> GetNewPathsToBackup(List<BackupService.DirectoryWithIncludes> pathsToBackup)
    {
        if (_missingPaths.Count <= 0)
        {
            return [];
        }

        var result = new List<BackupService.DirectoryWithIncludes>();

        foreach (var missingPath in _missingPaths)
        {
            // Path prefix match, so "/data" is not taken for "/data2/x". A missing path inside an
            // include keeps that include's rules with Directory narrowed to it. SingleOrDefault
            // throws if more than one include matches.
            var include = pathsToBackup.SingleOrDefault(w => IsSameOrBelow(missingPath, w.Directory));
            if (include is not null)
            {
                result.Add(include with { Directory = missingPath });
            }
            else
            {
                // The missing path lies above the includes, so each whole original include below
                // it is backed up again.
                var originalIncludes = pathsToBackup.Where(w => IsSameOrBelow(w.Directory, missingPath)).ToList();
                if (originalIncludes.Count > 0)
                {
                    result.AddRange(originalIncludes);
                }
                else
                {
                    // A missing path that matches no include in either direction is only logged
                    // and adds nothing to the result.
                    _taskContext.Logger.Error(nameof(MissingParentProcessor), nameof(GetNewPathsToBackup),
                        "Can't find include directory for missing path '{Path}'", missingPath);
                }
            }
        }

        _missingPaths.Clear();
        return result;
    }

    /// <summary>
    /// Example: a directory of "/" trims to "", so the test becomes StartsWith("/") and every
    /// absolute Unix path counts as below it.
    /// </summary>
    private static bool IsSameOrBelow(string path, string directory) =>
        path == directory || path.StartsWith(directory.TrimEnd('/') + "/");

    /// <summary>
    /// Looks up each remaining guid and deletes its record, with everything under it, from the
    /// local database. Paths are collected in Unix form so the '/'-based prefix checks here and in
    /// GetNewPathsToBackup hold, and guids with no local record are skipped.
    /// </summary>
    private async Task<List<string>> RemoveAndReturnMissingPathsAsync(CancellationToken cancellationToken)
    {
        var missingPaths = new List<string>();

        foreach (var directoryGuid in _missingDirectoriesGuids)
        {
            var directory = await _taskContext.Database.GetDirectoryInformationByGuidAsync(directoryGuid, cancellationToken);
            if (directory is not null)
            {
                await _taskContext.Database.DeleteDirectoryRecursiveAsync(directory.Path, cancellationToken);
                missingPaths.Add(directory.Path.ToUnixPath());
            }
        }

        _missingDirectoriesGuids.Clear();
        return GetPathsWithoutNestedObjects(missingPaths);
    }

    /// <summary>
    /// For each flagged guid, climbs parent by parent while the server lacks the parent and keeps
    /// the highest missing folder. Example: A's parent B is missing and B's parent C exists, so A
    /// yields B. A later flagged D under B then finds B already marked missing and yields nothing,
    /// since B covers it.
    /// </summary>
    private async Task FindMissingParentsUpToRootAsync(CancellationToken cancellationToken)
    {
        var newMissingDirectoriesGuid = new HashSet<string>();
        // Parent guid, and whether it is missing on the server.
        var processedDirectoriesGuid = new Dictionary<string, bool>();

        async Task<string?> GetNonExistingParentOrExistingDirectoryGuidAsync(string guid)
        {
            while (true)
            {
                var parentGuid = await GetParentGuidAsync(guid, cancellationToken);
                // Each parent is visited at most once across all walks, so shared ancestors cost
                // one server call. A parent seen missing is walked above by the earlier walk; a
                // parent seen present makes the current guid the highest missing folder here too.
                if (processedDirectoriesGuid.TryGetValue(parentGuid, out var wasMissing))
                {
                    return wasMissing ? null : guid;
                }
                
                var missing = await IsFolderMissingOnServerAsync(parentGuid, cancellationToken);
                processedDirectoriesGuid[parentGuid] = missing;
                if (!missing)
                {
                    return guid;
                }
                
                // The parent is missing too, so the walk moves up one level and tests that
                // parent's parent.
                guid = parentGuid;
            }
        }

        foreach (var guid in _missingDirectoriesGuids)
        {
            var directory = await GetNonExistingParentOrExistingDirectoryGuidAsync(guid);
            if (directory is not null)
            {
                newMissingDirectoriesGuid.Add(directory);
            }
        }

        // The field is readonly, so its contents are replaced rather than the set itself.
        _missingDirectoriesGuids.Clear();
        foreach (var newMissingDirectory in newMissingDirectoriesGuid)
        {
            _missingDirectoriesGuids.Add(newMissingDirectory);
        }
    }

    private async Task<string> GetParentGuidAsync(string guid, CancellationToken cancellationToken)
    {
        var directory = await _taskContext.Database.GetDirectoryInformationByGuidAsync(guid, cancellationToken);
        if (directory is null)
        {
            throw new InvalidOperationException($"Missing directory with guid '{guid}'");
        }

        // On Unix, "/data" gives "/", which IsRootFolder treats as the top. On Windows, "C:\data"
        // gives "C:\", which is trimmed below to "C:" before the lookup.
        var parentPath = Path.GetDirectoryName(directory.Path);
        if (IsRootFolder(parentPath, directory.Path))
        {
            return _rootDirectory ?? throw new InvalidOperationException("_rootDirectory is not set");
        }

        if (parentPath is null)
        {
            throw new InvalidOperationException($"Can't find parent folder for path '{directory.Path}'");
        }

        if (OperatingSystem.IsWindows() && parentPath.EndsWith(Path.DirectorySeparatorChar))
        {
            // Special case for drives
            parentPath = parentPath.TrimEnd(Path.DirectorySeparatorChar);
        }
        
        var parentDirectory = await _taskContext.Database.GetDirectoryInformationAsync(parentPath, cancellationToken);
        if (parentDirectory is null)
        {
            throw new InvalidOperationException($"Missing directory with path '{parentPath}'");
        }

        // The walk continues by this guid, so a parent record without one cannot be followed.
        if (parentDirectory.ProtectedObjectGuid is null)
        {
            throw new InvalidOperationException(
                $"Missing {nameof(parentDirectory.ProtectedObjectGuid)} for object with path '{parentDirectory.Path}'");
        }

        return parentDirectory.ProtectedObjectGuid;
    }

    private async Task<bool> IsFolderMissingOnServerAsync(string guid, CancellationToken cancellationToken)
    {
        if (guid == _rootDirectory)
        {
            // Root directory will always exist
            await Task.Yield();
            return false;
        }
        // A null object from the server counts as missing.
        return await _serverService.GetObjectAsync(guid, cancellationToken) is null;
    }

    private bool IsRootFolder(string? parentPath, string path)
    {
        // On Windows, Path.GetDirectoryName of a drive root such as "C:\" is null while the path
        // is rooted, and that combination marks the folder as top-level.
        if (OperatingSystem.IsWindows() && parentPath is null && Path.IsPathRooted(path))
            // if this is windows and folder is drive/root then return true
        {
            return true;
        }

        return parentPath == $"{Path.DirectorySeparatorChar}";
    }
    
    /// <summary>
    /// This method returns only the objects in the list of paths that do not have another object in the list that is their ancestor/
    /// </summary>
    /// <param name="paths">A list of paths.</param>
    /// <returns>A list of paths without nested objects</returns>
    internal static List<string> GetPathsWithoutNestedObjects(List<string> paths)
    {
        // Sorting only orders the output, since the ancestor check compares every pair. Example:
        // "/a/b", "/ab" and "/a" give "/a" and "/ab", because "/ab" does not start with "/a/".
        // Equal paths are not ancestors of each other, so duplicates both stay.
        var sortedPaths = paths.OrderBy(p => p).ToList();

        var result = new List<string>();
        for (var i = 0; i < sortedPaths.Count; i++)
        {
            bool hasAncestor = false;
            for (var j = 0; j < sortedPaths.Count; j++)
            {
                if (i != j && sortedPaths[i].StartsWith(sortedPaths[j] + "/"))
                {
                    hasAncestor = true;
                    break;
                }
            }
            if (!hasAncestor)
            {
                result.Add(sortedPaths[i]);
            }
        }
        return result;
    }
}
