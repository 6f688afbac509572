/*
 * Serilog file hook that, each time a log file is opened, schedules a background job. The job zips
 * one other .log file in the logs directory, deletes that .log, then deletes the oldest .zip
 * archives beyond the configured count. RunAsyncOnce drops a job that starts while another is
 * still marked running.
 */
using System.IO.Compression;
using System.Text;
using Serilog.Sinks.File;

namespace Tallatix.Sbr.OsAgent.Providers.Logger;

public class EarlyCompressHook : FileLifecycleHooks
{
    private readonly string _logsDirectory;
    private readonly int _maxFiles;
    private readonly object _lock = new();
    private bool _isCompressionRunning;

    public EarlyCompressHook(string logsDirectory, int maxFiles)
    {
        _logsDirectory = logsDirectory;
        _maxFiles = maxFiles;
    }

    public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
    {
        RunAsyncOnce(delegate
        {
            CompressLogs(path);
            KeepMaxFiles();
        });

        return base.OnFileOpened(path, underlyingStream, encoding);
    }

    /// <summary>
    /// Overridden with no body, so nothing extra happens before Serilog deletes a retained file.
    /// </summary>
    public override void OnFileDeleting(string path)
    {
    }

    private void CompressLogs(string actualFile)
    {
        // MaxBy on creation time selects the .log created most recently, excluding the file just
        // opened. Only that single file is archived per run.
        var oldestLogFile = new DirectoryInfo(_logsDirectory).GetFiles("*.log")
            .Where(w => w.FullName != actualFile)
            .MaxBy(x => x.CreationTimeUtc);

        if (oldestLogFile == null)
            return;

        using var zipArchive =
            ZipFile.Open(Path.ChangeExtension(oldestLogFile.FullName, "zip"), ZipArchiveMode.Create);
        zipArchive.CreateEntryFromFile(oldestLogFile.FullName, oldestLogFile.Name);
        File.Delete(oldestLogFile.FullName);
    }

    private void KeepMaxFiles()
    {
        var zipFiles = new DirectoryInfo(_logsDirectory).GetFiles("*.zip").OrderBy(o => o.CreationTimeUtc).ToList();
        // Example: 7 archives with maxFiles 5 gives tooMuch 2, and the two earliest-created
        // archives are deleted. With maxFiles int.MaxValue nothing is removed.
        var tooMuch = zipFiles.Count - _maxFiles;

        if (tooMuch <= 0)
            return;

        foreach (var file in zipFiles.Take(tooMuch))
            File.Delete(file.FullName);
    }

    private void RunAsyncOnce(Action action)
    {
        Task.Run(delegate
        {
            // A job arriving while another holds the lock with the flag set returns at once
            // instead of waiting. Jobs that pass this check together are serialised by the lock.
            if (_isCompressionRunning)
                return;

            lock (_lock)
            {
                try
                {
                    _isCompressionRunning = true;
                    action();
                }
                finally
                {
                    _isCompressionRunning = false;
                }
            }
        });
    }
}
