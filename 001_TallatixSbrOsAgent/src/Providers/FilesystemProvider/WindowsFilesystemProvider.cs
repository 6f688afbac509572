/*
 * Windows filesystem provider that can read through Volume Shadow Copy snapshots and reads or
 * writes NTFS security. InitializeAsync creates the VSS session for backup tasks and records the
 * fallback policy. VssSetupDrives registers each distinct drive and enables snapshot mode. After
 * that, existence checks and info lookups read snapshot paths but report the source path.
 * GetFilesystemAttributes captures attributes, timestamps, owner, group, access and audit rules.
 * SetFilesystemAttributes decodes them from JSON metadata and writes them through a \\localhost
 * share path. VSS errors fail, get recorded or are only logged, depending on the fallback option.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsAgent.Providers.VSS;
using Tallatix.Sbr.OsAgent.Services.BackupService;
using Tallatix.Sbr.OsServer.Models;
using static Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes.WindowsFilesystemAttributes;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider
{
    internal class WindowsFilesystemProvider : FilesystemProviderBase
    {
        /// <summary>
        /// Greedy capture of everything between the first '{' and the last '}' of the input; for
        /// 'x{1234}y' group 1 is '1234'.
        /// </summary>
        private readonly Regex _guidRegex = new Regex("{(.*)}", RegexOptions.Compiled);

        private readonly ITaskProcessingContext _taskContext;
        /// <summary>
        /// Invoked once per backup task in InitializeAsync to create the VSS session.
        /// </summary>
        private readonly IVssBackup.Factory _vssFactory;

        /// <summary>
        /// Stays null for non-backup tasks; the snapshot branches below use it without a null check
        /// because _isVssEnabled can only become true after the factory call succeeded.
        /// </summary>
        private IVssBackup _vssBackup;

        /// <summary>
        /// Set only after the factory returns; VssSetupDrives refuses to run without it.
        /// </summary>
        private bool _isVssInitialized;
        /// <summary>
        /// Set by VssSetupDrives; switches IsDirectoryExists, GetFileInfo and GetDirectoryInfo to
        /// snapshot paths.
        /// </summary>
        private bool _isVssEnabled;
        /// <summary>
        /// Defaults to Required, so a VSS error raised before a backup task sets the option is
        /// rethrown.
        /// </summary>
        private VssFallbackOption _vssFallback = VssFallbackOption.Required;

        public WindowsFilesystemProvider(ITaskProcessingContext taskContext, IVssBackup.Factory vssFactory) : base(taskContext)
        {
            _taskContext = taskContext;
            _vssFactory = vssFactory;
        }

        public override void Dispose()
        {
            // Null when no backup task initialised VSS.
            _vssBackup?.Dispose();
        }

        public override async Task InitializeAsync(IAgentTask agentTask, CancellationToken cancellationToken)
        {
            // Yields once so the rest runs as a continuation; the remaining work is synchronous.
            await Task.Yield();

            // Non-backup tasks leave VSS uninitialised, so every path lookup falls back to the
            // base provider.
            if (agentTask is not BackupTask backupTask)
            {
                return;
            }

            try
            {
                // Recorded before the factory call so that a failure creating the session is
                // handled under this task's policy.
                _vssFallback = backupTask.VssFallbackOption;
                _vssBackup = _vssFactory();

                _isVssInitialized = true;
            }
            catch (VssException vssException)
            {
                HandleVssException(vssException);
            }
        }

        public void VssSetupDrives(List<string> paths)
        {
            try
            {
                if (!_isVssInitialized)
                {
                    // Thrown inside the try so it goes through HandleVssException like any other
                    // VSS failure.
                    throw new VssException("VSS is not initialized");
                }

                // Drive root names such as 'C:\', compared below with Path.GetPathRoot of each
                // path.
                var drives = DriveInfo.GetDrives().Select(s => s.Name).ToList();

                List<string> vssDrives = new();

                foreach (var path in paths)
                {
                    // For 'C:\data\a.txt' the root is 'C:\'; a relative path yields an empty root,
                    // which matches no drive and is skipped with the warning below.
                    string drive = Path.GetPathRoot(path) ?? throw new InvalidOperationException($"Can't get drive for path '{path}'");

                    if (!drives.Contains(drive, StringComparer.InvariantCultureIgnoreCase))
                    {
                        _taskContext.Logger.Warning(nameof(WindowsFilesystemProvider), nameof(VssSetupDrives), "Provided path '{Path}' doesn't belong to any drive", path);
                        continue;
                    }

                    // Case-insensitive de-duplication, so each drive is set up once however many
                    // paths, or letter cases, point at it.
                    if (vssDrives.Contains(drive, StringComparer.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    _vssBackup?.Setup(drive);

                    vssDrives.Add(drive);
                }

                // Reached once all paths have been processed, including when some were skipped.
                _isVssEnabled = true;
            }
            catch (VssException vssException)
            {
                HandleVssException(vssException);
            }
        }

        public override FilesystemAttributes? GetFilesystemAttributes(FileSystemInfoFascade info)
        {
            try
            {
                // The null-forgiving operators depend on IsDirectory: anything not a directory
                // takes the file branch, and a missing FileInfo there ends in the general catch
                // below.
                var accessControl = info.IsDirectory ? GetDirectoryAccessControl(info.DirectoryInfo!) : GetFileAccessControl(info.FileInfo!);

                return new WindowsFilesystemAttributes(
                    info.Attributes, info.CreationTimeUtc, info.LastWriteTimeUtc, info.LastAccessTimeUtc, accessControl);
            }
            catch (FileNotFoundException)
            {
                // Missing entries propagate so the caller can tell a vanished entry from one whose
                // security could not be read; every other failure is logged and yields null.
                throw;
            }
            catch (DirectoryNotFoundException)
            {
                throw;
            }
            catch (Exception e)
            {
                _taskContext.Logger.Warning(nameof(WindowsFilesystemProvider), nameof(GetFilesystemAttributes), e, "Can't get attributes for '{FullName}'", info.FullName);
            }

            return null;
        }

        public override void SetFilesystemAttributes(MetadataDTO protectedObject)
        {
            ArgumentNullException.ThrowIfNull(protectedObject.Type, nameof(protectedObject.Type));
            ArgumentNullException.ThrowIfNull(protectedObject.Path, nameof(protectedObject.Path));
            ArgumentNullException.ThrowIfNull(protectedObject.Name, nameof(protectedObject.Name));

            // Path and name are joined and turned into backslash form before use, so the warning
            // below shows the Windows path.
            string combined = Path.Combine(protectedObject.Path, protectedObject.Name).ToWindowsPath();
            if (string.IsNullOrEmpty(protectedObject.Metadata))
            {
                string type = protectedObject.Type == ObjectType.File? "file" : "directory";
                _taskContext.Logger.Warning(nameof(WindowsFilesystemProvider), nameof(SetFilesystemAttributes), "Missing metadata for {Type} '{Path}'", type, combined);
                return;
            }
            // Metadata that decodes to another platform's set, or to nothing, is ignored without a
            // log entry.
            if (JsonHelper.ToFilesystemAttributes(protectedObject.Metadata) is not WindowsFilesystemAttributes attributes) return;
            
            // Every type other than File goes the directory route.
            if (protectedObject.Type != ObjectType.File)
                SetDirectoryAccessControl(combined, protectedObject.Type.Value, attributes);
            else
                SetFileAccessControl(combined, protectedObject.Type.Value, attributes);
        }

        public override void RestoreLink(MetadataDTO protectedObject)
        {
            // No link is created; the entry is only logged.
            _taskContext.Logger.Warning(nameof(WindowsFilesystemProvider), nameof(RestoreLink), "Restore symlink on windows is not supported, skipping: '{FileName}'", protectedObject.Name);
        }

        public override bool IsLocalFilesystem(string path)
        {
            // Every path is treated as local.
            return true;
        }

        public override bool IsDirectoryExists(string path)
        {
            // Before snapshot mode, the live filesystem is checked directly.
            if (!_isVssEnabled)
            {
                return base.IsDirectoryExists(path);
            }

            string sourcePath = ConvertToWindowsPath(path);
            // The snapshot copy is what gets checked, not the live path.
            string snapshotPath = _vssBackup.GetSnapshotPath(sourcePath);

            return base.IsDirectoryExists(snapshotPath);
        }

        public override FileSystemInfoFascade GetFileInfo(string path)
        {
            if (!_isVssEnabled)
            {
                return base.GetFileInfo(path);
            }

            string sourcePath = ConvertToWindowsPath(path);
            // Reads from the snapshot but reports the backslash source path as FullName, so
            // callers keep seeing original locations.
            return new FileSystemInfoFascade(new FileInfo(_vssBackup.GetSnapshotPath(sourcePath)), sourcePath);
        }

        public override FileSystemInfoFascade? GetDirectoryInfo(string path)
        {
            if (!_isVssEnabled)
            {
                return base.GetDirectoryInfo(path);
            }

            string sourcePath = ConvertToWindowsPath(path);

            // A drive root such as 'C:\' is returned from the live volume unmapped and with no
            // local name.
            if (Path.GetPathRoot(sourcePath) == sourcePath)
            {
                return new FileSystemInfoFascade(new DirectoryInfo(sourcePath), null);
            }

            return new FileSystemInfoFascade(new DirectoryInfo(_vssBackup.GetSnapshotPath(sourcePath)), sourcePath);
        }

        protected override bool IsPathShouldBeScanned(string path)
        {
            // Every path is scanned on Windows.
            return true;
        }

        [SupportedOSPlatform("windows")]
        private void SetDirectoryAccessControl(string path, ObjectType objectType,  WindowsFilesystemAttributes attributes)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            // Security is read and written through the \\localhost share form of the path; the
            // plain path is kept for log messages.
            DirectoryInfo di = new DirectoryInfo(ConvertToUNCPath(path));
            DirectorySecurity currentAccessControl = di.GetAccessControl();
            // Attributes are written immediately, before and independently of the security
            // changes.
            di.Attributes = attributes.Attributes;

            // Mutates currentAccessControl in memory only; nothing reaches disk until
            // SetAccessControl on the next line, so that call must come last.
            SetFileSystemSecurity(path, objectType, currentAccessControl, attributes.AccessControl);

            di.SetAccessControl(currentAccessControl);
        }

        [SupportedOSPlatform("windows")]
        private void SetFileAccessControl(string path, ObjectType objectType,  WindowsFilesystemAttributes attributes)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            FileInfo fi = new(ConvertToUNCPath(path));

            FileSecurity currentAccessControl = fi.GetAccessControl();
            // Same sequence as for directories: attributes first, then security edited in memory
            // and written by SetAccessControl.
            fi.Attributes = attributes.Attributes;

            SetFileSystemSecurity(path, objectType, currentAccessControl, attributes.AccessControl);
            fi.SetAccessControl(currentAccessControl);
        }
        
        [SuppressMessage("Usage", "CA1416:Validate platform compatibility", Justification = "The method is already annotated with [SupportedOSPlatform(\"windows\")] on the calling level.")]
        [SupportedOSPlatform("windows")]
        private void SetFileSystemSecurity(string path, ObjectType objectType, FileSystemSecurity currentAccessControl, AccessControlObject attributes)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            try
            {
                // owners
                currentAccessControl.SetOwner(new SecurityIdentifier(attributes.User));
                // User and Group hold SID strings as captured by GetDirectoryAccessControl or
                // GetFileAccessControl; a malformed string throws and ends in the catch below.
                currentAccessControl.SetGroup(new SecurityIdentifier(attributes.Group));

                // remove all rules
                List<FileSystemAccessRule> accessRules = GetFileSystemAccessRules<FileSystemAccessRule>(currentAccessControl.GetAccessRules(true, true, typeof(SecurityIdentifier)));
                // Protects the descriptor from inheritance and discards inherited rules (preserve
                // = false), leaving only explicit ones to remove in the loop.
                currentAccessControl.SetAccessRuleProtection(true, false);

                foreach (var rule in accessRules)
                {
                    // Combined rights are removed too; only those with the top bit set are skipped,
                    // as when reading and adding.
                    if (rule.FileSystemRights < 0) continue;
                    currentAccessControl.RemoveAccessRule(rule);
                }

                // add new rules
                foreach (var rule in attributes.AccessRules)
                {
                    // Same filter as when the rules were captured, so only rules that were stored
                    // are recreated.
                    if (rule.FileSystemRights < 0) continue;
                    FileSystemAccessRule accessRule = new FileSystemAccessRule(new SecurityIdentifier(rule.IdentityReference),
                        rule.FileSystemRights, rule.InheritanceFlags, rule.PropagationFlags, rule.AccessControlType);

                    currentAccessControl.AddAccessRule(accessRule);
                }

                // audits
                List<FileSystemAuditRule> auditRules = GetFileSystemAccessRules<FileSystemAuditRule>(
                    currentAccessControl.GetAuditRules(true, true, typeof(SecurityIdentifier)));

                // Every audit rule is removed, without the rights filter applied to access rules.
                foreach (var rule in auditRules)
                {
                    currentAccessControl.RemoveAuditRule(rule);
                }

                // The stored audit list replaces the cleared one.
                foreach (var rule in attributes.AuditRules)
                {
                    FileSystemAuditRule auditRule = new(new SecurityIdentifier(rule.IdentityReference), rule.FileSystemRights,
                        rule.InheritanceFlags, rule.PropagationFlags, rule.AuditFlags);

                    currentAccessControl.AddAuditRule(auditRule);
                }
            }
            catch (Exception e)
            {
                // A failure part-way leaves the changes made so far in currentAccessControl, and
                // the caller still writes it with SetAccessControl.
                string type = objectType == ObjectType.File? "file" : "directory";
                _taskContext.Logger.Warning(nameof(WindowsFilesystemProvider), nameof(SetFileSystemSecurity), e, "Can't set attributes for {Type} '{Path}'", type, path);
            }
        }

        [SupportedOSPlatform("windows")]
        private AccessControlObject GetDirectoryAccessControl(DirectoryInfo directoryInfo)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            // All sections, so that the audit rules are read too.
            var ds = directoryInfo.GetAccessControl(AccessControlSections.All);
            // Owner and group are requested as SIDs, so the stored values are SID strings that
            // SetFileSystemSecurity can turn back into SecurityIdentifier objects.
            var user = ds.GetOwner(typeof(SecurityIdentifier));
            var group = ds.GetGroup(typeof(SecurityIdentifier));
            // Explicit and inherited rules are both read; each record keeps its IsInherited flag.
            var accessRules = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));
            var auditRules = ds.GetAuditRules(true, true, typeof(SecurityIdentifier));

            // A descriptor without an owner or group throws here, and GetFilesystemAttributes logs
            // it and returns null; the same happens to any other read failure, such as lacking the
            // privilege to read the audit section.
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            ArgumentNullException.ThrowIfNull(group, nameof(group));

            var accessRulesList = GetAccessRules(accessRules);
            var auditRulesList = GetAuditRules(auditRules);

            return new AccessControlObject(user.Value, group.Value, accessRulesList, auditRulesList);
        }

        [SupportedOSPlatform("windows")]
        private AccessControlObject GetFileAccessControl(FileInfo fileInfo)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            // Same capture as GetDirectoryAccessControl, for a file.
            var fs = fileInfo.GetAccessControl(AccessControlSections.All);
            var user = fs.GetOwner(typeof(SecurityIdentifier));
            var group = fs.GetGroup(typeof(SecurityIdentifier));
            var accessRules = fs.GetAccessRules(true, true, typeof(SecurityIdentifier));
            var auditRules = fs.GetAuditRules(true, true, typeof(SecurityIdentifier));

            ArgumentNullException.ThrowIfNull(user, nameof(user));
            ArgumentNullException.ThrowIfNull(group, nameof(group));

            var accessRulesList = GetAccessRules(accessRules);
            var auditRulesList = GetAuditRules(auditRules);

            return new AccessControlObject(user.Value, group.Value, accessRulesList, auditRulesList);
        }

        [SupportedOSPlatform("windows")]
        private List<T> GetFileSystemAccessRules<T>(AuthorizationRuleCollection collection)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            List<T> accessRules = new List<T>();
            // Every rule must be a T: a single rule of another type throws InvalidCastException
            // instead of being skipped. An empty collection gives an empty list.
            foreach (var r in collection)
            {
                if (r is T tRule)
                {
                    accessRules.Add(tRule);
                }
                else
                {
                    throw new InvalidCastException($"'{r.GetType()}' can't cast to '{typeof(T)}'");
                }
            }

            return accessRules;
        }

        [SupportedOSPlatform("windows")]
        private List<AccessRuleRecord> GetAccessRules(AuthorizationRuleCollection collection)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            var accessRules = new List<AccessRuleRecord>();
            var fileSystemAccessRules = GetFileSystemAccessRules<FileSystemAccessRule>(collection);
            foreach (var accessRule in fileSystemAccessRules)
            {
                // dotnet core: Not special access
                if (accessRule.FileSystemRights < 0) continue;

                // Only rules that passed the negative-rights filter reach the record list.
                accessRules.Add(new AccessRuleRecord(
                    accessRule.FileSystemRights,
                    accessRule.AccessControlType,
                    accessRule.IdentityReference.Value,
                    accessRule.IsInherited,
                    accessRule.InheritanceFlags,
                    accessRule.PropagationFlags));
            }

            return accessRules;
        }

        [SupportedOSPlatform("windows")]
        private List<AuditRuleRecord> GetAuditRules(AuthorizationRuleCollection collection)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            var auditRules = new List<AuditRuleRecord>();
            var fileSystemAuditRules = GetFileSystemAccessRules<FileSystemAuditRule>(collection);
            foreach (var auditRule in fileSystemAuditRules)
            {
                // Audit rules are kept whatever their rights value.
                auditRules.Add(new AuditRuleRecord(
                    auditRule.FileSystemRights,
                    auditRule.AuditFlags,
                    auditRule.IdentityReference.Value,
                    auditRule.IsInherited,
                    auditRule.InheritanceFlags,
                    auditRule.PropagationFlags));
            }

            return auditRules;
        }

        private string ExtractGuidFromDriveId(string driveIdValue)
        {
            var matches = _guidRegex.Match(driveIdValue);

            if (!matches.Success)
            {
                throw new InvalidOperationException($"Can't find guid in value: '{driveIdValue}'");
            }

            // The pattern has one group, so a successful match reports two: the whole match and
            // the capture.
            if (matches.Groups.Count != 2)
            {
                throw new InvalidOperationException($"Can't find guid in value: '{driveIdValue}'");
            }

            return matches.Groups[1].Value;
        }

        private string ConvertToUNCPath(string path)
        {
            // NOTE: ensure both forward and backslahes for avoiding delays/issues with .NET libs parsing path on remote machine
            // if either forward or backslashes are present in the path
            char drive = (Path.GetPathRoot(path) ?? throw new InvalidOperationException($"Can't get root path for '{path}'"))[0];
            // For 'C:\data\a.txt' the drive is 'C'. Prefixing gives '\\localhost\C:\data\a.txt',
            // then '\C:\' becomes '\C$\', yielding '\\localhost\C$\data\a.txt'.
            path = @$"\\localhost\{path}".Replace('/', '\\').Replace($@"\{drive}:\", $@"\{drive}$\");

            return path;
        }

        private string ConvertToWindowsPath(string path)
        {
            // Only separators change: 'C:/data/a' becomes 'C:\data\a'.
            return path.Replace("/", @"\");
        }

        private void HandleVssException(VssException vssException)
        {
            // Optional: the error is recorded on the task, the warning below is logged, and the
            // caller continues.
            if (_vssFallback == VssFallbackOption.Optional)
            {
                _taskContext.ErrorHandler.SetError(_taskContext.TaskGuid, vssException);
            }
            else if (_vssFallback == VssFallbackOption.Required)
            {
                // Required: wrapped and rethrown, so the warning below is skipped.
                throw new VssException(vssException.Message, vssException);
            }

            // Any other fallback value only logs; the method name logged is InitializeAsync
            // whichever method caught the error.
            _taskContext.Logger.Warning(nameof(WindowsFilesystemProvider), nameof(InitializeAsync), vssException, vssException.Message);
        }
    }
}
