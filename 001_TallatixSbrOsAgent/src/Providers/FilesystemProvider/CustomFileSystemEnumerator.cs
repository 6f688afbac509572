/*
 * Walks a directory tree breadth-first from a root, lazily yielding a FileInfo for every listed
 * file and a DirectoryInfo for every subdirectory that passes the path filter and the mount check.
 * A queue holds the directories still to list. For each one, files are listed and yielded first,
 * then subdirectories. Errors are logged and recorded through the task context's error handler,
 * and the walk then moves on instead of stopping. Reparse-point directories are yielded but never
 * queued. No work happens until the caller pulls items, and each new enumeration starts over from
 * the root.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;

internal class CustomFileSystemEnumerator : IEnumerable<FileSystemInfo>
{
    private readonly ITaskProcessingContext _taskContext;
    private readonly DirectoryInfo _rootDirectory;
    private readonly CustomEnumerationOptions _options;
    private readonly EnumerationOptions _defaultEnumerationOptions;

    public CustomFileSystemEnumerator(ITaskProcessingContext taskContext, DirectoryInfo directory, CustomEnumerationOptions options)
    {
        _taskContext = taskContext;
        _rootDirectory = directory;
        _options = options;
        // AttributesToSkip None keeps hidden and system entries in the listing. IgnoreInaccessible
        // false makes access failures throw, so the catch blocks below can record them.
        // RecurseSubdirectories false because the loop does its own recursion through the queue.
        _defaultEnumerationOptions = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
            RecurseSubdirectories = false
        };
    }

    /// <summary>
    /// Every call runs a fresh walk. Nothing from an earlier enumeration is cached.
    /// </summary>
    public IEnumerator<FileSystemInfo> GetEnumerator()
    {
        foreach (var entry in SafeEnumerateFiles(_rootDirectory.FullName, "*", _defaultEnumerationOptions))
        {
            yield return entry;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Access denied is recorded as a permission-denied code, and only its message is logged. Any
    /// other exception is logged in full and recorded as an unknown error. CallerMemberName fills
    /// methodName with the calling member, here SafeEnumerateFiles.
    /// </summary>
    private void ProcessEnumerationError(Exception ex, string objectName, [CallerMemberName] string methodName = "")
    {
        if (ex is UnauthorizedAccessException unaEx)
        {
            _taskContext.Logger.Error("CustomFileSystemEnumerator", methodName, unaEx.Message);
            _taskContext.ErrorHandler.SetError(objectName, ErrorHandler.ErrorCode.ConfigurationScanningPermissionDenied);
        }
        else
        {
            _taskContext.Logger.Error("CustomFileSystemEnumerator", methodName, ex);
            _taskContext.ErrorHandler.SetError(objectName, ErrorHandler.ErrorCode.ConfigurationScanningUnknownError);
        }
    }

    /// <summary>
    /// The path filter is checked first. A directory it rejects is never passed to the mount check.
    /// With IncludeMountedFilesystem false, a directory for which IsLocalFilesystemFunc returns
    /// false yields false, so the directory and its whole subtree drop out of the walk.
    /// </summary>
    private bool ShouldRecurseIntoEntry(DirectoryInfo entry)
    {
        if (!_options.IsPathShouldBeScanned(entry.FullName))
            return false;

        return _options.IncludeMountedFilesystem || _options.IsLocalFilesystemFunc(entry.FullName);
    }

    // https://stackoverflow.com/a/5234945
    // "It might be easier to recurse through the hierarchy yourself"
    // "When you get to a directory that is not accesible, just continue with the next one"
    private IEnumerable<FileSystemInfo> SafeEnumerateFiles(string rootPath, string searchPattern, EnumerationOptions enumerationOptions)
    {
        // A FIFO queue gives breadth-first order: every entry directly under the root comes out
        // before any grandchild.
        var dirs = new Queue<string>();
        dirs.Enqueue(rootPath);

        while (dirs.Count > 0)
        {
            string currentDir = dirs.Dequeue();
            string[] files = [];

            try
            {
                // If a directory vanishes between being queued and being listed, the not-found
                // exceptions skip it silently. Everything else is recorded before skipping.
                files = Directory.GetFiles(currentDir, searchPattern, enumerationOptions);
            }
            catch (FileNotFoundException)
            {
                // file has been removed
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                // directory has been removed
                continue;
            }
            catch (Exception e)
            {
                ProcessEnumerationError(e, currentDir);
                continue; // Ignore folders we don't have access.
            }

            // Files are yielded before subdirectories are listed. A later failure in
            // GetDirectories therefore still leaves this directory's files returned, but none of
            // its subdirectories.
            foreach (var f in files)
            {
                FileInfo? fileInfo = null;

                try
                {
                    fileInfo = new FileInfo(f);
                }
                catch (Exception e)
                {
                    ProcessEnumerationError(e, f);
                }

                if (fileInfo != null)
                    yield return fileInfo;
            }

            string[] directories = [];

            try
            {
                directories = Directory.GetDirectories(currentDir, searchPattern, enumerationOptions);
            }
            catch (FileNotFoundException)
            {
                // directory has been removed
                continue;
            }
            catch (DirectoryNotFoundException)
            {
                // directory has been removed
                continue;
            }
            catch (Exception e)
            {
                ProcessEnumerationError(e, currentDir);
                continue; // Ignore folders we don't have access.
            }

            foreach (var d in directories)
            {
                DirectoryInfo? directoryInfo = null;

                try
                {
                    directoryInfo = new DirectoryInfo(d);
                }
                catch (Exception e)
                {
                    ProcessEnumerationError(e, d);
                }

                if (directoryInfo == null)
                    continue;

                bool isSymlink;

                try
                {
                    // Reading Attributes touches the disk and can throw, for example on a broken
                    // link. The entry is then recorded and dropped.
                    isSymlink = directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
                }
                catch (Exception e)
                {
                    ProcessEnumerationError(e, directoryInfo.FullName);

                    // Ignore invalid symlinks.
                    continue;
                }

                if (isSymlink)
                {
                    // Symlinked directories are still going to be returned, but not recursed into, since that could cause infinite loops.
                    // Return them here instead of putting them in the queue, if the path filter and
                    // the mount check let them through.
                    if (ShouldRecurseIntoEntry(directoryInfo))
                        yield return directoryInfo;
                    continue;
                }

                // The directory is queued before it is yielded and is listed only after all its
                // siblings. One rejected here is neither yielded nor walked.
                if (ShouldRecurseIntoEntry(directoryInfo))
                {
                    dirs.Enqueue(d);
                    yield return directoryInfo;
                }
            }
        }
    }
}
