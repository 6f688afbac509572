using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;

/// <summary>
/// Provides access to the file system.
/// </summary>
public interface IFilesystemProvider : IDisposable
{
    /// <summary>
    /// Initializes the filesystem provider.
    /// </summary>
    /// <param name="agentTask">Task the provider is working on.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Asynchronous task.</returns>
    Task InitializeAsync(IAgentTask agentTask, CancellationToken cancellationToken);

    /// <summary>
    /// Scans the directory and returns respective <see cref="FileSystemInfoFascade"/>.
    /// </summary>
    /// <param name="path">Input path.</param>
    /// <param name="includeMountedFilesystem">True when search should cross filesystem borders - moving from device to device like mount points.</param>
    /// <returns>List of metadata.</returns>
    IEnumerable<FileSystemInfoFascade> ScanPath(string path, bool includeMountedFilesystem);

    /// <summary>
    /// Gets the attributes of the file or directory.
    /// </summary>
    /// <param name="info">Item to gather attributes from.</param>
    /// <returns>File system attributes.</returns>
    FilesystemAttributes GetFilesystemAttributes(FileSystemInfoFascade info);

    /// <summary>
    /// Sets filesystem attributes.
    /// </summary>
    /// <param name="protectedObject">Object that includes attributes.</param>
    void SetFilesystemAttributes(MetadataDTO protectedObject);

    /// <summary>
    /// Checks if file exists.
    /// </summary>
    /// <param name="path">File path.</param>
    /// <returns>True when the file exists, false otherwise.</returns>
    bool IsFileExists(string path);

    /// <summary>
    /// Checks if directory exists.
    /// </summary>
    /// <param name="path">Path to directory.</param>
    /// <returns>True when the directory exists, false otherwise.</returns>
    bool IsDirectoryExists(string path);

    /// <summary>
    /// Creates new <see cref="FileSystemInfoFascade"/> for input file path.
    /// </summary>
    /// <param name="path">File path.</param>
    /// <returns>New <see cref="FileSystemInfoFascade"/> instance.</returns>
    FileSystemInfoFascade GetFileInfo(string path);

    /// <summary>
    /// Restores a hardlink of the given file.
    /// </summary>
    /// <param name="protectedObject">A protected object.</param>
    void RestoreLink(MetadataDTO protectedObject);

    /// <summary>
    /// Checks if the given path is from a local filesystem.
    /// </summary>
    /// <param name="path">Path.</param>
    /// <returns>True for a local filesystem, false otherwise.</returns>
    bool IsLocalFilesystem(string path);

    /// <summary>
    /// Creates new <see cref="FileSystemInfoFascade"/> for input directory path.
    /// </summary>
    /// <param name="path">Directory path.</param>
    /// <returns>New <see cref="FileSystemInfoFascade"/> instance.</returns>
    FileSystemInfoFascade GetDirectoryInfo(string path);

    /// <summary>
    /// Creates new <see cref="FileStream"/> for input <see cref="FileSystemInfoFascade"/>.
    /// </summary>
    /// <param name="fileInfo">File info.</param>
    /// <returns>New <see cref="FileStream"/> instance.</returns>
    FileStream GetFileStream(FileSystemInfoFascade fileInfo);

    /// <summary>
    /// Gets the last write time of the specified info.
    /// </summary>
    /// <param name="fileInfo">File info.</param>
    /// <returns>Data time.</returns>
    /// <exception cref="FileNotFoundException">File not found.</exception>
    DateTime GetLastWriteTimeUtc(FileSystemInfoFascade fileInfo);
}
