// Plain stand-in for the members of the Windows VSS library (AlphaVSS, namespace
// Alphaleonis.Win32.Vss) that Providers/VSS/VssBackup.cs and VssSnapshot.cs call. VSS is a Windows
// service and nothing of it runs here: asking for the factory throws PlatformNotSupportedException,
// which VssBackup reports as a VssException, so a backup goes on without a snapshot as its
// VssFallbackOption says.
namespace Alphaleonis.Win32.Vss;

public enum VssBackupType
{
    Full,
}

public enum VssComponentType
{
    Database,
    FileGroup,
}

public class VssBadStateException : Exception
{
}

public class VssSnapshotProperties
{
    public string SnapshotDeviceObject { get; init; } = string.Empty;
}

public class VssWMFileDescriptor
{
    public string Path { get; init; } = string.Empty;
    public string FileSpecification { get; init; } = string.Empty;
    public string? AlternateLocation { get; init; }
}

public interface IVssWMComponent
{
    string ComponentName { get; }
    string Caption { get; }
    string LogicalPath { get; }
    VssComponentType Type { get; }
    IList<VssWMFileDescriptor> Files { get; }
}

public interface IVssExamineWriterMetadata
{
    string WriterName { get; }
    Guid InstanceId { get; }
    Guid WriterId { get; }
    IList<IVssWMComponent> Components { get; }
}

public interface IVssBackupComponents : IDisposable
{
    IList<IVssExamineWriterMetadata> WriterMetadata { get; }
    void InitializeForBackup(string? bmdXml);
    void GatherWriterMetadata();
    void FreeWriterMetadata();
    void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
    void PrepareForBackup();
    void SetBackupSucceeded(Guid instanceId, Guid writerId, VssComponentType componentType, string logicalPath, string componentName, bool succeeded);
    void BackupComplete();
    Guid StartSnapshotSet();
    Guid AddToSnapshotSet(string volumeName);
    void DoSnapshotSet();
    VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
    void DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
}

public interface IVssFactory
{
    IVssBackupComponents CreateVssBackupComponents();
}

public interface IVssFactoryProvider
{
    IVssFactory GetVssFactory();
}

public static class VssFactoryProvider
{
    public static IVssFactoryProvider Default { get; } = new WindowsOnlyFactoryProvider();

    private class WindowsOnlyFactoryProvider : IVssFactoryProvider
    {
        public IVssFactory GetVssFactory() =>
            throw new PlatformNotSupportedException("Volume Shadow Copy Service is available on Windows only");
    }
}
