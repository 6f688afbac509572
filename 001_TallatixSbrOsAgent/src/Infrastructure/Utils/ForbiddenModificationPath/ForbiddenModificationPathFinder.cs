/*
 * Builds a fixed set of paths that must not be modified: the agent's configuration, properties and
 * database files, its executable, its data, log and base directories, and every file directly in
 * the base directory. Callers ask whether a directory, or a file inside one, falls under that set.
 */
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Services;
using Tallatix.Sbr.OsServer.Models;
using PathHelper = Tallatix.Sbr.OsAgent.Infrastructure.Helpers.PathHelper;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Utils.ForbiddenModificationPath;

internal class ForbiddenModificationPathFinder
{
    /// <summary>
    /// Keys are compared as exact, case-sensitive strings, so callers must pass paths in the same
    /// full form.
    /// </summary>
    private readonly Dictionary<string, ObjectType> _forbiddenPaths = new();

    public ForbiddenModificationPathFinder()
    {
        _forbiddenPaths.Clear();

        _forbiddenPaths.TryAdd(ConfigurationProvider.GetFilename(), ObjectType.File);
        _forbiddenPaths.TryAdd(PropertiesProvider.Filename, ObjectType.File);
        _forbiddenPaths.TryAdd(DatabaseService.GetFilename(), ObjectType.File);
        _forbiddenPaths.TryAdd(Path.Combine(AppContext.BaseDirectory, "sbr-osagent"), ObjectType.File);

        _forbiddenPaths.TryAdd(PathHelper.AppDataPath.TrimEnd(Path.DirectorySeparatorChar), ObjectType.Directory);
        _forbiddenPaths.TryAdd(Path.GetFullPath(PathHelper.LogsPath).TrimEnd(Path.DirectorySeparatorChar), ObjectType.Directory);
        _forbiddenPaths.TryAdd(
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) ?? throw new DirectoryNotFoundException(),
            ObjectType.Directory);

        // TryAdd skips paths already present, so a file registered above keeps its first entry.
        foreach (var filePath in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.TopDirectoryOnly).ToList()) 
            _forbiddenPaths.TryAdd(filePath, ObjectType.File);
    }

    public bool IsProtectedDir(string dirPath)
    {
        return _forbiddenPaths.Any(forbiddenPath =>
            forbiddenPath.Value == ObjectType.Directory &&
            forbiddenPath.Key == Path.TrimEndingDirectorySeparator(dirPath)
        );
    }

    /// <summary>
    /// Matches either the exact file or any file whose immediate parent is a protected directory;
    /// with base directory "/opt/agent/", "/opt/agent/x.db" has parent "/opt/agent" and matches,
    /// while a file in "/opt/agent/sub" does not.
    /// </summary>
    public bool IsProtectedFile(string fullPathWithFileName)
    {
        return _forbiddenPaths.Any(forbiddenPath =>
            (forbiddenPath.Value == ObjectType.File && forbiddenPath.Key == fullPathWithFileName) ||
            (forbiddenPath.Value == ObjectType.Directory &&
             forbiddenPath.Key == Path.TrimEndingDirectorySeparator(Directory.GetParent(fullPathWithFileName)?.FullName))
        );
    }
}
