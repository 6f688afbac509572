namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources.ChangedFiles;

/// <summary>
/// Path and OperationType must be set in every object initializer; OldPath is optional and may be
/// left unset.
/// </summary>
internal sealed class ChangedFile
{
    /// <summary>
    /// The path of the changed file
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// The type of operation performed on the file
    /// </summary>
    public required ChangedFileOperation OperationType { get; init; }

    /// <summary>
    /// The original path of the file
    /// </summary>
    public string OldPath { get; init; }
}
