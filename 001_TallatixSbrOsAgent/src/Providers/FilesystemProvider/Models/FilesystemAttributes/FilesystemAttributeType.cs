namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

/// <summary>
/// Filesystem attribute type.
/// </summary>
public enum FilesystemAttributeType
{
    /// <summary>
    /// Declaration order fixes the numbers 0, 1, 2, so reordering changes them.
    /// </summary>
    Windows,
    Linux,
    Mac
}
