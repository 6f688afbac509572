/*
 * Resolves the agent's data and log directories, where environment variables override the platform
 * defaults, and strips a path's root marker.
 */
using System;
using System.IO;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

public static class PathHelper
{
    private static string BinDirectory => AppContext.BaseDirectory;

    /// <summary>
    /// The platform fallbacks apply only when the variable is unset or empty. Windows uses an
    /// sbr-osagent folder under common application data, macOS a fixed Library path, and any other
    /// system the executable's directory. The directory is created on every read if it is missing.
    /// </summary>
    public static string AppDataPath
    {
        get
        {
            var appDataPath =
                Environment.GetEnvironmentVariable(DataPathEnvironmentVariableName);
            if (string.IsNullOrEmpty(appDataPath))
            {
                if (OperatingSystem.IsWindows())
                {
                    appDataPath =
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "sbr-osagent");
                }
                if (OperatingSystem.IsMacOS())
                {
                    appDataPath = "/Library/Application Support/osagent";
                }

                if (string.IsNullOrEmpty(appDataPath))
                {
                    appDataPath = BinDirectory;
                }
                
            }

            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            return appDataPath;
        }
    }

    private const string DataPathEnvironmentVariableName = "OS_AGENT_DATA_PATH";

    /// <summary>
    /// Unlike AppDataPath, this never creates the directory. The Linux default is relative, so it
    /// resolves against the current working directory, not the executable's. Any other platform
    /// throws.
    /// </summary>
    public static string LogsPath
    {
        get
        {
            var logsPath = Environment.GetEnvironmentVariable(LogsPathEnvironmentVariableName);
            if (!string.IsNullOrEmpty(logsPath))
            {
                return logsPath;
            }
            if (OperatingSystem.IsWindows())
            {
                return Path.Combine(AppDataPath, "logs");
            }
            
            if (OperatingSystem.IsLinux())
            {
                return Path.Combine("../logs/osagent");
            }

            if (OperatingSystem.IsMacOS())
            {
                return "/Library/Logs/osagent";
            }

            throw new PlatformNotSupportedException();
        }
    }

    private const string LogsPathEnvironmentVariableName = "OS_AGENT_LOG_PATH";

    /// <summary>
    /// On Windows every colon is removed, so C:\data becomes C\data. Elsewhere the leading
    /// separators go, so /var/data becomes var/data.
    /// </summary>
    public static string TrimRoot(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return path.Replace(":", "");
        }

        return path.TrimStart(Path.DirectorySeparatorChar);
    }
}
