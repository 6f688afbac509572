using Alphaleonis.Win32.Vss;

using System.Diagnostics;
// ReSharper disable PropertyCanBeMadeInitOnly.Global
// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedMemberInSuper.Global

namespace Tallatix.Sbr.OsAgent.Providers.VSS;

/// <summary>
/// Lifecycle is Create, then Setup for one volume, then GetSnapshotPath or GetStream, then Dispose.
/// _snap stays null until Setup succeeds, so path lookups before that fail.
/// </summary>
public class VssBackup : IVssBackup
{
    private bool ComponentMode = false;

    private IVssBackupComponents _backup;
    private VssSnapshot? _snap;

    public static IVssBackup Create() => new VssBackup();

    /// <summary>
    /// Constructs a VSS backup schema and performs the initial operations
    /// </summary>
    /// <exception cref="VssException"></exception>
    private VssBackup()
    {
        // Any failure while starting VSS reaches the caller as a VssException with the cause kept
        // as the inner exception.
        try
        {
            InitializeBackup();
        }
        catch (Exception ex)
        {
            throw new VssException("Can't initialize VSS", ex);
        }
    }
    
    public void Setup(string volumeName)
    {
        try
        {
            Discovery(volumeName);
            PreBackup();
        }
        catch (Exception e)
        {
            throw new VssException($"Can't setup VSS for volume '{volumeName}'", e);
        }
    }

    /// <summary>
    /// Disposes the backup, marking it as succeeded.
    /// </summary>
    public void Dispose()
    {
        // Dispose always reports success. A failure in Complete is swallowed so the snapshot and
        // backup components are still released.
        try
        {
            Complete(true);
        }
        catch
        {
        }
        // The snapshot is released before the backup components it was built from.
        _snap?.Dispose();
        _snap = null;
        _backup?.Dispose();
        _backup = null;
    }

    private void InitializeBackup()
    {
        var factory = VssFactoryProvider.Default.GetVssFactory();
        _backup = factory.CreateVssBackupComponents();
        try
        {
            _backup.InitializeForBackup(null);
            _backup.GatherWriterMetadata();
        }
        catch
        {
            // The constructor throws, so no Dispose will release the components.
            _backup.Dispose();
            _backup = null;
            throw;
        }
    }
    
    private void Discovery(string fullPath)
    {
        if (ComponentMode)
        {
            ExamineComponents(fullPath);
        }
        else
        {
            // Without component mode, writer metadata is released straight after gathering, and
            // Complete skips per-component success reporting.
            _backup.FreeWriterMetadata();
        }
        _snap = new VssSnapshot(_backup);
        // Only the root of the given path is added, so every file on that volume is read from this
        // one snapshot.
        _snap.AddVolume(Path.GetPathRoot(fullPath));
    }
    
    /// <summary>
    /// Lists out components that participates in VSS. This is optional and just for informational purposes
    /// </summary>
    private void ExamineComponents(string fullPath)
    {
        foreach (IVssExamineWriterMetadata w in _backup.WriterMetadata)
        {
            Trace.WriteLine("Examining metadata for " + w.WriterName);
            foreach (IVssWMComponent c in w.Components)
            {
                Trace.WriteLine("  Component: " + c.ComponentName);
                Trace.WriteLine("  Component info: " + c.Caption);
                foreach (var f in c.Files)
                {
                    Trace.WriteLine("    Path: " + f.Path);
                    Trace.WriteLine("       Spec: " + f.FileSpecification);
                }
            }
        }
    }

    /// <summary>
    /// Does pre-backup steps with VSS writers
    /// </summary>
    private void PreBackup()
    {
        // VSS requires this order: the backup state must be set before PrepareForBackup, and the
        // snapshot is taken only after writers have prepared.
        _backup.SetBackupState(ComponentMode, true, VssBackupType.Full, false);
        _backup.PrepareForBackup();
        _snap.Copy();
    }
    
    #region " Helpers "

    /// <summary>
    /// Converts a path on drive to the path from shadow copy location.
    /// E.g., converts "C:\Windows" to something similar to "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy2"
    /// </summary>
    /// <param name="localPath"></param>
    /// <returns></returns>
    public string GetSnapshotPath(string localPath)
    {
        // Requires Setup to have run, since _snap is null before that.
        Trace.WriteLine($"New volume: {_snap!.Root}");
        
        if (Path.IsPathRooted(localPath))
        {
            var volume = Path.GetPathRoot(localPath) ?? "";
            localPath = localPath.Replace(volume, string.Empty);
        }

        var separator = Path.DirectorySeparatorChar.ToString();
        // Example: root "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy2" and "C:\Windows" give
        // "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy2\Windows".
        if (!_snap.Root.EndsWith(separator) && !localPath.StartsWith(separator))
        {
            localPath = localPath.Insert(0, separator); // add a missing separator
        }
        localPath = localPath.Insert(0, _snap.Root);

        Trace.WriteLine($"Converted path: {localPath}");
        return localPath;
    }

    /// <summary>
    /// Returns a stream pointing to the file in the shadow copy
    /// </summary>
    /// <param name="localPath"></param>
    /// <returns></returns>
    public Stream GetStream(string localPath) => File.OpenRead(GetSnapshotPath(localPath));
    
    #endregion

    /// <summary>
    /// After the backup is complete, set which components succeeded and also cleans up the snapshot
    /// </summary>
    /// <exception cref="VssException"></exception>
    private void Complete(bool succeeded)
    {
        if (ComponentMode)
        {
            foreach (var w in _backup.WriterMetadata)
            {
                foreach (var c in w.Components)
                {
                    _backup.SetBackupSucceeded(w.InstanceId, w.WriterId, c.Type, c.LogicalPath, c.ComponentName, succeeded);
                }
            }

            _backup.FreeWriterMetadata();
        }

        try
        {
            _backup.BackupComplete();
        }
        catch (VssBadStateException)
        {
            // might indicate that something was wrong
        }
    }

    private string FileToPathSpecification(VssWMFileDescriptor file)
    {
        string path = Environment.ExpandEnvironmentVariables(file.Path);
        if (!string.IsNullOrEmpty(file.AlternateLocation))
        {
            path = Environment.ExpandEnvironmentVariables(file.AlternateLocation);
        }

        var specification = file.FileSpecification.Replace("*.*", "*");
        return Path.Combine(path, specification);
    }

}
