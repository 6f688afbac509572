/*
 * Task states held in TaskStateRequest.Type; each value is read and written on the wire as its
 * EnumMember string.
 */
namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// State of a task.
    /// </summary>
    public enum TaskStateType
    {
        [EnumMember(Value = "Running")]
        Running,
        [EnumMember(Value = "PartialSuccess")]
        PartialSuccess,
        [EnumMember(Value = "TaskFailed")]
        TaskFailed,
    }
}
