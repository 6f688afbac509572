/*
 * Reads a JSON array of changed-file entries and turns each entry into an absolute path under a
 * backup root. ReadAsync opens the document, checks that its first non-whitespace byte is '[',
 * rewinds the stream and then streams entries through the deserializer, resolving each one with
 * Resolve and ResolvePath. Any failure other than cancellation is wrapped in
 * InvalidChangedFilesException, which names the document path. ValidateAsync drains ReadAsync, so
 * validating applies the same checks as reading.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources.ChangedFiles;

sealed class ChangedFilesProvider : IChangedFilesProvider
{
    // In the agent's own data folder, beside its configuration, not in a folder that every user
    // can write to.
    internal static string ChangedFilesPath => Path.Combine(PathHelper.AppDataPath, "changedfiles.json");

    /// <summary>
    /// Property names are matched exactly in camelCase, such as "oldPath". Enum values must be
    /// strings spelled as declared, such as "RENAME", because integer values are refused.
    /// </summary>
    static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(null, false) }
    };
    readonly string _changedFilesPath;

    public ChangedFilesProvider() : this(ChangedFilesPath)
    {
    }

    /// <summary>
    /// Lets a caller read a document at any path instead of the default one.
    /// </summary>
    internal ChangedFilesProvider(string changedFilesPath)
    {
        _changedFilesPath = changedFilesPath;
    }

    /// <summary>
    /// Only checks that the file exists; its content is checked when it is read.
    /// </summary>
    public bool IsAvailable => File.Exists(_changedFilesPath);

    public async Task ValidateAsync(string rootPath, CancellationToken cancellationToken)
    {
        // Enumerating to the end forces every entry to be parsed and resolved, so the first bad
        // entry throws.
        await foreach (var _ in ReadAsync(rootPath, cancellationToken))
        {
        }
    }

    public async IAsyncEnumerable<ResolvedChangedFile> ReadAsync(
        string rootPath,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        FileStream? stream = null;
        try
        {
            stream = new FileStream(
                _changedFilesPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Errors such as a missing file or denied access are reported as an invalid document,
            // while cancellation passes through unchanged.
            throw new InvalidChangedFilesException(_changedFilesPath, exception);
        }

        await using (stream)
        {
            try
            {
                // An empty file, a file holding only whitespace, or one that starts with anything
                // other than '[' fails here, before the deserializer runs.
                await EnsureArrayDocumentAsync(stream, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new InvalidChangedFilesException(_changedFilesPath, exception);
            }

            var changedFiles = JsonSerializer.DeserializeAsyncEnumerable<ChangedFile>(
                stream,
                SerializerOptions,
                cancellationToken);

            var enumerator = changedFiles.GetAsyncEnumerator(cancellationToken);
            try
            {
                while (true)
                {
                    // Declared outside the try because a yield return cannot sit inside a try
                    // block that has a catch clause, so only MoveNextAsync and Resolve are
                    // wrapped.
                    ResolvedChangedFile resolved;
                    try
                    {
                        if (!await enumerator.MoveNextAsync())
                            yield break;
                        // A literal null element in the array is rejected like any other malformed
                        // entry.
                        resolved = Resolve(enumerator.Current ?? throw new InvalidOperationException("Changed file entry cannot be null"), rootPath);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        throw new InvalidChangedFilesException(_changedFilesPath, exception);
                    }
                    yield return resolved;
                }
            }
            finally
            {
                // Runs even when the consumer stops early, and it runs before the await using
                // block closes the stream.
                await enumerator.DisposeAsync();
            }
        }
    }

    private static async Task EnsureArrayDocumentAsync(FileStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        while (true)
        {
            // The file is read in 4096-byte chunks until a non-whitespace byte is found, so
            // leading whitespace can span several chunks.
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0)
                throw new JsonException("Changed files document must be a JSON array");
            for (var index = 0; index < read; index++)
            {
                var value = buffer[index];
                // These are the JSON whitespace bytes: tab, LF, CR and space. Any other leading
                // byte, including a UTF-8 byte order mark, is tested against '['.
                if (value is 9 or 10 or 13 or 32)
                    continue;
                if (buffer[index] != '[')
                    throw new JsonException("Changed files document must be a JSON array");
                // Preserve the exact original prefix for parsing the array.
                stream.Position = 0;
                return;
            }
        }
    }

    private static ResolvedChangedFile Resolve(ChangedFile changedFile, string rootPath)
    {
        // Only RENAME requires OldPath. Other operations may still carry an OldPath, and it is
        // resolved and checked in the same way.
        if (changedFile.OperationType == ChangedFileOperation.RENAME && string.IsNullOrWhiteSpace(changedFile.OldPath))
            throw new InvalidOperationException("Old path is required for a renamed object");
        var path = ResolvePath(rootPath, changedFile.Path);
        var oldPath = changedFile.OldPath is null ? null : ResolvePath(rootPath, changedFile.OldPath);
        return new ResolvedChangedFile(changedFile.OperationType, path, oldPath);
    }

    internal static string ResolvePath(string rootPath, string relativePath)
    {
        // Rejects an empty path, a rooted path, a backslash, and any ".." segment. For example,
        // "a/../b" is rejected, but "./a" passes.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath) ||
            relativePath.Contains('\\') || relativePath.Split('/').Contains(".."))
            throw new InvalidOperationException($"Changed file path must be a relative Unix path: '{relativePath}'");

        var rootFull = Path.GetFullPath(rootPath);
        var rootPathRoot = Path.GetPathRoot(rootFull);
        // A trailing separator is trimmed unless the path is the filesystem root: "/data/" becomes
        // "/data", but "/" stays "/".
        if (rootPathRoot is not null && rootFull.Length > rootPathRoot.Length)
            rootFull = rootFull.TrimEnd(Path.DirectorySeparatorChar);
        var platformRelative = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(rootFull, platformRelative));
        // The separator makes the prefix test match whole segments, so that under root "/data" the
        // path "/database/x" fails.
        var rootWithSeparator = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : $"{rootFull}{Path.DirectorySeparatorChar}";
        // A path that resolves to the root itself, such as ".", is rejected because it names no
        // file below the root.
        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.Ordinal) || fullPath == rootFull)
            throw new InvalidOperationException($"Changed file path '{relativePath}' escapes backup root '{rootFull}'");
        return fullPath;
    }
}

/// <summary>
/// The message gives only the document path, and the actual cause is kept in InnerException.
/// </summary>
sealed class InvalidChangedFilesException : Exception
{
    public InvalidChangedFilesException(string changedFilesPath, Exception innerException)
        : base($"Changed files document '{changedFilesPath}' is invalid", innerException)
    {
    }
}
