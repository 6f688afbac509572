using Tallatix.Sbr.OsAgent.Services.BackupService;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// Represent property key being sent with each Core API.
/// </summary>
internal enum PropertyKey
{
    /// <summary>
    /// None.
    /// </summary>
    None,

    /// <summary>
    /// BackupRuleModifiedAt.
    /// </summary>
    BackupRuleModifiedAt,

    /// <summary>
    /// BackupTimestamp.
    /// </summary>
    BackupTimestamp,
}
