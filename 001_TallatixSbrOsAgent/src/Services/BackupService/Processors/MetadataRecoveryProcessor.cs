/*
 * Restores the local metadata database from the server when the local backup timestamp differs
 * from the one a backup task carries. RecoverIfNeededAsync first asks ShouldRecoverAsync, then
 * downloads the server's database to a JSON file in the app data folder. ReadFileAsync streams
 * that file's objects lazily into ImportDataAsync, which empties the local database before
 * replaying each entry. The downloaded file is deleted whether or not the import succeeds.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors;

internal class MetadataRecoveryProcessor : IMetadataRecoveryProcessor
{
    private readonly ITaskProcessingContext _taskContext;
    private readonly IServerService _serverService;

    public MetadataRecoveryProcessor(ITaskProcessingContext taskContext, IServerService serverService)
    {
        _taskContext = taskContext;
        _serverService = serverService;
    }

    public async Task RecoverIfNeededAsync(BackupTask backupTask, CancellationToken cancellationToken)
    {
        if (!(await ShouldRecoverAsync(backupTask, cancellationToken)))
        {
            return;
        }

        var recoveryFilename = Path.Combine(PathHelper.AppDataPath, "recovery_database.json");
        try
        {
            await _serverService.GetMetadataDatabaseFromServerAsync(recoveryFilename, cancellationToken);
            // Nothing is read here yet: the file is only opened once ImportDataAsync starts
            // enumerating, which happens after it has cleaned the local database.
            var items = ReadFileAsync(recoveryFilename, cancellationToken);
            await ImportDataAsync(items, cancellationToken);
        }
        finally
        {
            // Runs even when the download or import throws, so a partially written file is also
            // removed.
            if (File.Exists(recoveryFilename))
            {
                File.Delete(recoveryFilename);
            }
        }
    }

    public async Task<bool> ShouldRecoverAsync(BackupTask backupTask, CancellationToken cancellationToken)
    {
        // Both sides are reduced to Unix milliseconds so the comparison ignores offset and
        // sub-millisecond differences.
        long? remoteDbTimestamp = backupTask.DatabaseTimestamp?.ToUnixTimeMilliseconds();
        var localTimestampDate = await _taskContext.Database.GetPropertyValueAsync<DateTimeOffset>(PropertyKey.BackupTimestamp, cancellationToken);
        long? localDbTimestamp = localTimestampDate?.ToUnixTimeMilliseconds();

        _taskContext.Logger.Debug(nameof(MetadataRecoveryProcessor), nameof(ShouldRecoverAsync), "Local timestamp: {Local}, Remote timestamp: {Remote}", localDbTimestamp?.ToString() ?? "N/A", remoteDbTimestamp?.ToString() ?? "N/A");

        // Nullable equality: when both timestamps are missing they count as equal and nothing is
        // recovered, while local 1700000000000 against a missing remote value triggers recovery.
        if (localDbTimestamp == remoteDbTimestamp)
        {
            _taskContext.Logger.Debug(nameof(MetadataRecoveryProcessor), nameof(ShouldRecoverAsync), "Recovery is not needed");
            return false;
        }

        _taskContext.Logger.Warning(nameof(MetadataRecoveryProcessor), nameof(ShouldRecoverAsync), "Metadata database is different. Running recovery");
        return true;
    }

    private static async IAsyncEnumerable<MetadataDatabaseDTO> ReadFileAsync(string filename, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Disposing the JsonTextReader also closes the underlying StreamReader, since Newtonsoft
        // closes its input by default.
        await using var jsonTextReader = new JsonTextReader(new StreamReader(filename));
        var serializer = new JsonSerializer();

        // Tokens are skipped until an object starts, so a top-level array is walked item by item;
        // Deserialize consumes the whole object, nested ones included, before the next read.
        while (await jsonTextReader.ReadAsync(cancellationToken))
        {
            if (jsonTextReader.TokenType != JsonToken.StartObject)
            {
                continue;
            }

            var item = serializer.Deserialize<MetadataDatabaseDTO>(jsonTextReader) ?? throw new InvalidOperationException("Can't deserialize object");
            if (OperatingSystem.IsWindows())
            {
                // On Windows leading slashes are removed, turning "/C:/data" into "C:/data".
                item.Name = item.Name?.TrimStart('/');
            }

            yield return item;
        }
    }

    private async Task ImportDataAsync(IAsyncEnumerable<MetadataDatabaseDTO> items, CancellationToken cancellationToken)
    {
        await _taskContext.Database.CleanDatabaseAsync(cancellationToken);

        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            ArgumentNullException.ThrowIfNull(item.Name);
            ArgumentNullException.ThrowIfNull(item.ProtectedObjectDataGuid);

            var filesystemAttributes = item.Metadata.ToFilesystemAttributes();
             // The modification time comes from whichever platform attribute type the metadata
             // maps to; an unrecognised type yields null, and the current UTC time is used below.
             DateTimeOffset? modifyTime = filesystemAttributes switch
            {
                WindowsFilesystemAttributes w => w.LastWriteTime,
                LinuxFilesystemAttributes l => l.ModifyTime,
                MacFilesystemAttributes m => m.ModifyTime,
                _ => null,
            };
            // Entries of any other type are skipped without an error.
            switch (item.Type)
            {
                case "DIRECTORY":
                    await _taskContext.Database.ConfirmDirectoryServerBackupAsync(item.Name, item.ProtectedObjectDataGuid, (modifyTime?.UtcDateTime ?? DateTime.UtcNow), item.Metadata, cancellationToken);
                    break;
                case "FILE":
                    // A missing size is recorded as zero bytes.
                    long length = item.FileSize ?? 0;
                    await _taskContext.Database.ConfirmFileServerBackupAsync(item.Name, item.Metadata, item.ProtectedObjectDataGuid ?? throw new ArgumentNullException(item.ProtectedObjectDataGuid), length, (modifyTime?.UtcDateTime ?? DateTime.UtcNow), Models.BackupAction.Add, cancellationToken);
                    break;
            }
        }
    }
}
