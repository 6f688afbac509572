/*
 * Names the kinds of backup; Temporary carries the Obsolete attribute, Server does not.
 */
namespace Tallatix.Sbr.OsAgent.Database.Models;

public enum BackupType
{
    [Obsolete] Temporary,
    Server
}
