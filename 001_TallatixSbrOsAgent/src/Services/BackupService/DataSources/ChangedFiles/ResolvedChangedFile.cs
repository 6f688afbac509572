/*
 * Holds a changed file's operation and path, with OldPath allowed to be null.
 */
namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources.ChangedFiles;

internal sealed record ResolvedChangedFile(ChangedFileOperation OperationType, string Path, string? OldPath);
