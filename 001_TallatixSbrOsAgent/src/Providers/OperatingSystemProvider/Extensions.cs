/*
 * Registers the IOperatingSystemProvider implementation that matches the operating system the
 * process is running on. The check runs once, at registration; any platform other than Windows,
 * Linux or macOS makes registration throw PlatformNotSupportedException.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;

internal static class Extensions
{
    internal static void AddOperatingSystemProvider(this IServiceCollection services)
    {
        if (OperatingSystem.IsWindows())
            services.AddScoped<IOperatingSystemProvider, WindowsOperatingSystemProvider>();
        else if (OperatingSystem.IsLinux())
            services.AddScoped<IOperatingSystemProvider, LinuxOperatingSystemProvider>();
        else if (OperatingSystem.IsMacOS())
            services.AddScoped<IOperatingSystemProvider, MacOperatingSystemProvider>();
        else
            throw new PlatformNotSupportedException();
    }
}
