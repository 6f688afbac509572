/*
 * Lists the two task kinds, each carried on the wire as its EnumMember string.
 */
namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Kind of task.
    /// </summary>
    public enum TaskType
    {
        [EnumMember(Value = "Backup")]
        Backup,
        [EnumMember(Value = "Restore")]
        Restore,
    }
}
