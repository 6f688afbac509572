using Alphaleonis.Win32.Vss;

namespace Tallatix.Sbr.OsAgent.Providers.VSS;

/// <summary>
/// One VSS snapshot set of a volume: AddVolume puts the volume into the set, Copy takes the
/// snapshot, and Root is the shadow device path the snapshot is read from (such as
/// \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy2). Dispose deletes the snapshot set.
/// </summary>
internal class VssSnapshot : IDisposable
{
    private readonly IVssBackupComponents _backup;
    private readonly Guid _snapshotSetId;
    private Guid _snapshotId;
    private VssSnapshotProperties? _properties;

    public VssSnapshot(IVssBackupComponents backup)
    {
        _backup = backup;
        _snapshotSetId = backup.StartSnapshotSet();
    }

    public string Root => (_properties ??= _backup.GetSnapshotProperties(_snapshotId)).SnapshotDeviceObject;

    public void AddVolume(string? volumeName)
    {
        ArgumentException.ThrowIfNullOrEmpty(volumeName);
        _snapshotId = _backup.AddToSnapshotSet(volumeName);
    }

    public void Copy()
    {
        _backup.DoSnapshotSet();
    }

    public void Dispose()
    {
        try
        {
            _backup.DeleteSnapshotSet(_snapshotSetId, true);
        }
        catch
        {
            // The set may never have been made; there is nothing else to release.
        }
    }
}
