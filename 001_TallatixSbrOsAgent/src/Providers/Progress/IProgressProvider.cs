using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.RestClientService;

namespace Tallatix.Sbr.OsAgent.Providers.Progress;

/// <summary>
/// <para>Provides progress reporting.</para>
/// <para>Job progress and plugin job statistics are managed by the Core server and are filled in from the Core server or from plugins Progress.</para>
/// <para>There is three types of progress Job progress, Job stats, upload progress.</para>
/// <para>
/// 1) Core version
///    - Job progress          backup Core
///    - upload progress       backup Core
///    - plugins statistics    Restore Plugins return to Core server the total amount of a backup or a restore.
/// 2) SBR is this part - OSAgent
///    - Job progress          backup plugins return, restore - the agent from Core receives a value from the progress API
///    - upload progress       upload agent to Core, plugin to agent to Core
///    - plugins statistics    OSAgent collects statistics from the database.
/// </para>
/// </summary>
public interface IProgressProvider : IDisposable
{
    /// <summary>
    /// Sends progress value to the core server.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The task.</returns>
    Task SendProgressAsync(CancellationToken cancellationToken);
}
