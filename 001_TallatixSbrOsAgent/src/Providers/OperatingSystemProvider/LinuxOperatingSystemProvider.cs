/*
 * Decides whether a Linux host is a desktop or a server by looking for a running display server or
 * display manager. GetSystemVariantAsync hands a fixed list of process names to
 * IsProcessRunningByProc, which walks the numbered entries under /proc, reads each process's comm
 * file and stops at the first exact match. If none of the names is running, the host is reported
 * as Server.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

namespace Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;

internal class LinuxOperatingSystemProvider : IOperatingSystemProvider
{
    private readonly ITaskProcessingContext _taskContext;

    public LinuxOperatingSystemProvider(ITaskProcessingContext taskContext)
    {
        _taskContext = taskContext;
    }

    public async Task<OperatingSystemVariant> GetSystemVariantAsync(CancellationToken cancellationToken)
    {
        return await FindDesktopProcessesAsync(cancellationToken)
            ? OperatingSystemVariant.Desktop
            : OperatingSystemVariant.Server;
    }

    private async Task<bool> FindDesktopProcessesAsync(CancellationToken cancellationToken)
    {
        List<string> processNames =
        [
            "Xorg", // X.org display server
            "Xwayland", // Xwayland display server
            "gdm3", // GNOME Display Manager (GDM)
            "gdm", // Alternative name for GNOME Display Manager
            "X", // X Window System (generic)
            "Xorg.bin" // Another variant of X.org binary
        ];

        return await IsProcessRunningByProc(processNames, cancellationToken);
    }
    private async Task<bool> IsProcessRunningByProc(List<string> processNames, CancellationToken cancellationToken)
    {
        if (!Directory.Exists("/proc"))
            throw new InvalidOperationException("Can't find '/proc'");

        // Only directories with all-digit names are process IDs, so entries such as /proc/self or
        // /proc/sys are skipped.
        var dirs =
            Directory.EnumerateDirectories("/proc")
                .Where(d => Path.GetFileName(d).All(char.IsDigit))
                .ToList();


        foreach (var dir in dirs)
        {
            try
            {
                var processNamePath = Path.Combine(dir, "comm");
                // A process can exit between the directory listing and this check, so a missing
                // comm file is skipped instead of treated as an error.
                if (!File.Exists(processNamePath))
                    continue;
                // The comm file holds the name followed by a trailing newline, which the Trim
                // below removes before the comparison.
                var processName = await File.ReadAllTextAsync(processNamePath, cancellationToken);
                if (string.IsNullOrEmpty(processName))
                    continue;

                // Whole names only: "X" must not match "Xvfb" or any other name holding an X.
                if (processNames.Contains(processName.Trim()))
                    return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Read failures other than cancellation, such as a process exiting in the middle
                // of a read, are logged and the scan moves on. Cancellation still propagates to
                // the caller.
                _taskContext.Logger.Warning(nameof(LinuxOperatingSystemProvider), nameof(IsProcessRunningByProc), ex, "Can't read process info '" + dir + "'");
            }
        }

        return false;
    }
}
