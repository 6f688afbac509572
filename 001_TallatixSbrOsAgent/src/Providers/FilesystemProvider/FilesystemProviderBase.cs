/*
 * Provides the shared part of the platform filesystem providers. ScanPath checks that the root
 * exists and builds CustomEnumerationOptions from the subclass's IsLocalFilesystem and
 * IsPathShouldBeScanned. It walks the tree with CustomFileSystemEnumerator and turns each entry
 * into a FileSystemInfoFascade through the virtual GetDirectoryInfo and GetFileInfo, so subclasses
 * decide what each result holds. Reading a file's content or write time goes through TrueFullName.
 * Attribute handling, link restoring and the local-filesystem and scan-filter decisions are left
 * to the subclasses.
 */
using System.Runtime.CompilerServices;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;

internal abstract class FilesystemProviderBase : IFilesystemProvider
{
    private readonly ITaskProcessingContext _taskContext;

    protected FilesystemProviderBase(ITaskProcessingContext taskContext)
    {
        _taskContext = taskContext;
    }

    public virtual void Dispose()
    {
    }

    public virtual Task InitializeAsync(IAgentTask agentTask, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public IEnumerable<FileSystemInfoFascade> ScanPath(string path, bool includeMountedFilesystem)
    {
        // ScanPath is an iterator, so this check and the existence check run on the first
        // MoveNext, not when ScanPath is called. A null path therefore surfaces only once the
        // caller starts enumerating.
        ArgumentException.ThrowIfNullOrEmpty(path);

        // A missing root is logged as a warning and produces an empty sequence rather than an
        // exception.
        if (Directory.Exists(path) == false)
        {
            _taskContext.Logger.Warning(nameof(FilesystemProviderBase), nameof(ScanPath),
                "Directory '{Directory}' not found", path);
            yield break;
        }

        // The two checks are passed as method groups and are called for each directory during the
        // walk, not once up front.
        var options = new CustomEnumerationOptions(IsLocalFilesystem, includeMountedFilesystem, IsPathShouldBeScanned);
        var rootDir = new DirectoryInfo(path);
        using IEnumerator<FileSystemInfo> en = new CustomFileSystemEnumerator(_taskContext, rootDir, options).GetEnumerator();
        while (en.MoveNext())
        {
            var entry = en.Current;
            // Each facade is rebuilt from FullName through the overridable factory methods, not
            // from the enumerated object. The throw arm is reached only if the enumerator yields
            // something other than a file or a directory.
            var result = entry switch
            {
                DirectoryInfo d => GetDirectoryInfo(d.FullName),
                FileInfo f => GetFileInfo(f.FullName),
                _ => throw new InvalidOperationException($"Unknown type '{entry.GetType()}'")
            };
            yield return result;
        }
    }

    public bool IsFileExists(string path) => File.Exists(path);

    public virtual bool IsDirectoryExists(string path) => Directory.Exists(path);

    public abstract FilesystemAttributes GetFilesystemAttributes(FileSystemInfoFascade info);
    public abstract void SetFilesystemAttributes(MetadataDTO protectedObject);
    public abstract void RestoreLink(MetadataDTO protectedObject);
    public abstract bool IsLocalFilesystem(string path);
    protected abstract bool IsPathShouldBeScanned(string path);

    public virtual FileSystemInfoFascade GetFileInfo(string path)
    {
        return new FileSystemInfoFascade(new FileInfo(path), null);
    }

    public virtual FileSystemInfoFascade GetDirectoryInfo(string path)
    {
        return new FileSystemInfoFascade(new DirectoryInfo(path), null);
    }

    /// <summary>
    ///     Parametr fileInfo muze reprezentovat Nullable Link. Pro zjisteni realne existences
    ///     souboru/adresare je nutne pouzit IsNullable() a IsLink()
    /// </summary>
    public FileStream GetFileStream(FileSystemInfoFascade fileInfo)
    {
        // The share flags let other processes keep writing to the file, or rename or delete it,
        // while this read stream is open. They also allow opening a file another process already
        // holds for writing.
        _taskContext.Logger.Verbose(nameof(FilesystemProviderBase), nameof(GetFileStream), "Get stream of file '{File}'",
            fileInfo.TrueFullName);

        // https://learn.microsoft.com/en-us/dotnet/api/system.io.fileshare?view=net-6.0

        return File.Open(fileInfo.TrueFullName!, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    ///     Parametr fileInfo muze reprezentovat Nullable Link. Pro zjisteni realne existences
    ///     souboru/adresare je nutne pouzit IsNullable() a IsLink()
    /// </summary>
    public DateTime GetLastWriteTimeUtc(FileSystemInfoFascade fileInfo)
    {
        // Takes the path from TrueFullName, the same name that GetFileStream opens. A missing file
        // would read as 1601-01-01, so it throws instead.
        var file = new FileInfo(fileInfo.TrueFullName!);
        return file.Exists ? file.LastWriteTimeUtc : throw new FileNotFoundException($"File '{file.FullName}' not found", file.FullName);
    }
}
