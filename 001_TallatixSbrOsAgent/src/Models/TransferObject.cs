/*
 * Carries one filesystem item through a backup pass. The action, file details, attributes, parent
 * and retry state are set at construction, while the protected object GUID, checksum, transfer
 * flag and error are filled in later.
 */
using Tallatix.Sbr.OsServer.Models;

using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

namespace Tallatix.Sbr.OsAgent.Models;

internal record TransferObject : IRetryable
{
    public TransferObject(
        BackupAction BackupAction,
        FileSystemInfoFascade FileInfo,
        FilesystemAttributes Attributes,
        string? ParentGuid,
        bool ShouldRetry,
        int RetryCount)
    {
        this.BackupAction = BackupAction;
        this.FileInfo = FileInfo;
        this.Attributes = Attributes;
        this.ParentGuid = ParentGuid;

        // Each construction gets a fresh GUID, but a with-expression copies the record with its
        // GUID, so such copies share it.
        TransferGuid = Guid.NewGuid().ToString();
        this.ShouldRetry = ShouldRetry;
        this.RetryCount = RetryCount;
    }
    
    public BackupAction BackupAction { get; init; }
    
    public FileSystemInfoFascade FileInfo { get; init; }
    
    public FilesystemAttributes Attributes { get; init; }
    
    public string? ParentGuid { get; init; }
    
    public string TransferGuid { get; }

    public string? ProtectedObjectGuid { get; set; }
    
    public string? Checksum { get; set; }

    public bool TransferNeeded { get; set; } = false;
    
    public MetadataError? Error { get; set; } = null;
    
    /// <summary>
    /// ShouldRetry and RetryCount are settable, so retry handling can update the same instance in
    /// place.
    /// </summary>
    public bool ShouldRetry { get; set; }
    
    public int RetryCount { get; set; }

    /// <summary>
    /// Returns only the constructor's values and leaves out TransferGuid and the properties set
    /// later.
    /// </summary>
    public void Deconstruct(
        out BackupAction BackupAction,
        out FileSystemInfoFascade FileInfo,
        out FilesystemAttributes Attributes,
        out string? ParentGuid,
        out bool ShouldRetry,
        out int RetryCount)
    {
        BackupAction = this.BackupAction;
        FileInfo = this.FileInfo;
        Attributes = this.Attributes;
        ParentGuid = this.ParentGuid;
        ShouldRetry = this.ShouldRetry;
        RetryCount = this.RetryCount;
    }
}
