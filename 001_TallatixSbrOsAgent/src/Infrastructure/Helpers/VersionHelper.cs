using System;
using System.Reflection;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

internal static class VersionHelper
{
    public static VersionInfo GetFileVersion()
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        var productName = "osac";
        var version = GetProductVersion(executingAssembly);
        var copyright = GetCustomAttribute<AssemblyCopyrightAttribute>(executingAssembly).Copyright;

        return new VersionInfo(
            ProductName: productName,
            Version: version,
            Copyright: copyright);
    }

    private static T GetCustomAttribute<T>(Assembly assembly) where T : Attribute
    {
        return assembly.GetCustomAttribute<T>() ?? throw new InvalidOperationException("Can't get T");
    }

    /// <summary>
    /// Drops build metadata after the first '+', so 1.2.3+abc123 gives 1.2.3; without a '+' the
    /// value is returned whole.
    /// </summary>
    private static string GetProductVersion(Assembly assembly)
    {
        var informationalVersion = GetCustomAttribute<AssemblyInformationalVersionAttribute>(assembly).InformationalVersion;
        var plusPos = informationalVersion.IndexOf('+');
        if (plusPos == -1) 
        {
            return informationalVersion;
        }
        return informationalVersion.Substring(0, plusPos);
    }

    public record VersionInfo(string ProductName, string Version, string Copyright);
}
