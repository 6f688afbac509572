/*
 * Builds a readable operating system name and version string for Windows, Linux and macOS, and
 * throws on any other platform.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

internal static class PlatformInformationHelper
{
    public static string GetVersion()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.OSVersion.VersionString;
        }

        if (OperatingSystem.IsLinux())
        {
            return GetLinuxVersion();
        }

        if (OperatingSystem.IsMacOS())
        {
            return GetMacOSVersion();
        }

        throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Takes the quoted PRETTY_NAME value from /etc/os-release, with Multiline letting ^ match at
    /// each line start. The greedy group stops at the last quote on that line. An unquoted value
    /// does not match and throws.
    /// </summary>
    private static string GetLinuxVersion()
    {
        var pattern = new Regex("^PRETTY_NAME=\"(.*)\"", RegexOptions.Multiline | RegexOptions.Compiled);
        if (!File.Exists("/etc/os-release"))
        {
            throw new InvalidOperationException("Can't find required file '/etc/os-release'");
        }
        
        var text = File.ReadAllText("/etc/os-release");
            
        var match = pattern.Match(text);
        if (!match.Success)
        {
            throw new InvalidOperationException($"Can't find 'PRETTY_NAME' in '{text}'");
        }

        return match.Groups[1].Value;
    }

    /// <summary>
    /// Blocks on the sw_vers output, then flattens the successful groups from every match and picks
    /// the named ones, so ProductName: macOS and ProductVersion: 1.2 give "macOS 1.2". Values stop
    /// at the first whitespace, and a name seen twice makes SingleOrDefault throw.
    /// </summary>
    private static string GetMacOSVersion()
    {
        var response =
            SystemProcessProvider.RunProcessAsync("sw_vers", "", default).
                GetAwaiter().GetResult();
            
        var pattern = new Regex(@"ProductName:\s*(?<ProductName>\S*)|ProductVersion:\s*(?<ProductVersion>\S*)|BuildVersion:\s*(?<BuildVersion>\S*)");
        var combinedResults = pattern.Matches(response).Select(s => s.Groups)
            .SelectMany(s => s.Values).Where(w=> w.Success).ToList();
            
        var productName = combinedResults.SingleOrDefault(w => w.Name == "ProductName")?.Value;
        if (productName == null)
        {
            throw new NotImplementedException("Can't get product name");
        }
            
        var productVersion = combinedResults.SingleOrDefault(w => w.Name == "ProductVersion")?.Value;
        if (productVersion == null)
        {
            throw new NotImplementedException("Can't get product version");
        }
            
        return productName + " " + productVersion;
    }
}
