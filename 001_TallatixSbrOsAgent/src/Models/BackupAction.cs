namespace Tallatix.Sbr.OsAgent.Models;

/// <summary>
/// Backup action
/// </summary>
public enum BackupAction
{
    /// <summary>
    /// None
    /// </summary>
    None,

    /// <summary>
    /// Create new backup
    /// </summary>
    Add,

    /// <summary>
    /// Update existing backup
    /// </summary>
    Update,
}
