namespace Tallatix.Sbr.OsAgent.Providers.VSS;

/// <summary>
/// Provides VSS snapshot functionality.
/// Currently only used on windows platform.
/// </summary>
public interface IVssBackup : IDisposable
{
    /// <summary>
    /// Sets up VSS backup.
    /// This prepares the VSS snapshot based on the input volume.
    /// </summary>
    /// <param name="volumeName">Volume name.</param>
    void Setup(string volumeName);

    /// <summary>
    /// Gets a corresponding path for input parameter from latest created snapshot.
    /// </summary>
    /// <param name="localPath">Input path.</param>
    /// <returns>Corresponding path.</returns>
    string GetSnapshotPath(string localPath);

    /// <summary>
    /// Gets a stream for the given path.
    /// When <see cref="GetSnapshotPath"/> for input is corresponding a locked resource, the stream is
    /// set to read-only mode.
    /// </summary>
    /// <param name="localPath">Path.</param>
    /// <returns>FileStream instance.</returns>
    Stream GetStream(string localPath);

    /// <summary>
    /// Factory.
    /// </summary>
    /// <returns>VSS backup instance.</returns>
    public delegate IVssBackup Factory();
}
