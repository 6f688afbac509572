/*
 * Reports every macOS machine as the desktop variant without querying the system. The returned
 * task is already complete.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

namespace Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;

internal class MacOperatingSystemProvider : IOperatingSystemProvider
{
    public Task<OperatingSystemVariant> GetSystemVariantAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(OperatingSystemVariant.Desktop);
    }
}
