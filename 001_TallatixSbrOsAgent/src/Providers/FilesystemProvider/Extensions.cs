/*
 * Registers the filesystem provider matching the running operating system as a scoped service. Any
 * other platform throws PlatformNotSupportedException at registration time.
 */
using Microsoft.Extensions.DependencyInjection;
using Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;

internal static class Extensions
{
    internal static void AddFilesystemProvider(this IServiceCollection service)
    {
        if (OperatingSystem.IsWindows())
        {
            service.AddScoped<IFilesystemProvider, WindowsFilesystemProvider>();
        }
        else if (OperatingSystem.IsLinux())
        {
            // Only the Linux branch also registers ISystemProcessProvider.
            service.AddScoped<ISystemProcessProvider, SystemProcessProvider.SystemProcessProvider>();
            service.AddScoped<IFilesystemProvider, LinuxFilesystemProvider>();
        }
        else if (OperatingSystem.IsMacOS())
        {
            service.AddScoped<IFilesystemProvider, MacFilesystemProvider>();
        }
        else
        {
            throw new PlatformNotSupportedException();
        }
    }
}
