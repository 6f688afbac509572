using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Models;

/// <summary>
/// Represents a task that the agent needs to perform.
/// </summary>
public interface IAgentTask
{
    /// <summary>
    /// Gets the task type.
    /// </summary>
    TaskType Type { get; }

    /// <summary>
    /// Gets the task guid.
    /// </summary>
    string Guid { get; }
}
