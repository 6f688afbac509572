/*
 * Wraps the server's next-task response as an agent task; the constructor throws if its type or
 * guid is null.
 */
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Models;

public class AgentTask : IAgentTask
{
	private readonly NextTaskResponse _nextTaskResponse;

	public AgentTask(NextTaskResponse nextTaskResponse)
	{
		_nextTaskResponse = nextTaskResponse;
		ArgumentNullException.ThrowIfNull(nextTaskResponse.Type);
		ArgumentNullException.ThrowIfNull(nextTaskResponse.Guid);
	}

	/// <summary>
	/// Reads Value unchecked because the constructor already rejected a null Type.
	/// </summary>
	public TaskType Type => _nextTaskResponse.Type.Value;
	public string Guid => _nextTaskResponse.Guid ?? throw new InvalidOperationException("Missing task guid");
}
