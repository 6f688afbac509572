/*
 * Reads and restores Unix metadata for files, directories and symbolic links on Linux through
 * native calls, as a platform variant of FilesystemProviderBase. During backup,
 * GetFilesystemAttributes gathers statx times, mode, owner, inode flags and extended attributes
 * into a LinuxFilesystemAttributes record. During restore, SetFilesystemAttributes and RestoreLink
 * read that record back from a MetadataDTO and apply it to a path. InitializeAsync must run before
 * IsLocalFilesystem so that the remote mount points for the current task are known; until then
 * every path counts as local. Failures reading or writing inode flags and extended attributes are
 * logged at debug level and skipped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Linux;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider;
using Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider.Models;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider
{
    internal class LinuxFilesystemProvider : FilesystemProviderBase
    {
        private readonly ITaskProcessingContext _taskContext;
        private readonly ISystemProcessProvider _systemProcessProvider;
        /// <summary>
        /// Kernel pseudo-filesystem and runtime roots that IsPathShouldBeScanned excludes from
        /// scanning.
        /// </summary>
        private readonly string[] _notScannedPaths = { "/dev", "/proc", "/run", "/sys" }; // temporary workaround
        /// <summary>
        /// Mount points treated as remote. It stays null until InitializeAsync runs, and while it
        /// is null IsLocalFilesystem accepts every path.
        /// </summary>
        private ImmutableHashSet<string>? _remoteFilesystems; // information is obtained once at the initialization stage and is valid until the end of the processing of the current Task only

        public LinuxFilesystemProvider(ITaskProcessingContext taskContext, ISystemProcessProvider systemProcessProvider)
            : base(taskContext)
        {
            _taskContext = taskContext;
            _systemProcessProvider = systemProcessProvider;
        }

        /// <summary>
        /// Loads the remote mount points before the task touches any path; the task argument itself
        /// is not used here.
        /// </summary>
        public override async Task InitializeAsync(IAgentTask agentTask, CancellationToken cancellationToken)
        {
            _remoteFilesystems = await GetRemoteFilesystemsAsync(cancellationToken);
        }

        /// <summary>
        /// Returns null when a native call or link resolution fails. Returns
        /// NotSupportedFilesystemAttributes for file types outside UnixShared's supported set, and
        /// otherwise a full LinuxFilesystemAttributes. Objects deleted meanwhile surface as
        /// FileNotFoundException or DirectoryNotFoundException instead.
        /// </summary>
        public override FilesystemAttributes? GetFilesystemAttributes(FileSystemInfoFascade info)
        {
            try
            {
                /*
                 * Workaround for getting attributes of a symlink
                 * We mask Statx() command to statx(2)‣ returns basic stat(2)‣-like information about a file
                 * This command doesn't return information about the creation of a file - this value is read separately using the ioctl system function
                */
                bool isLinkBroken = false;
                if (info.IsLink())
                {
                    // ResolveLinkTarget(true) follows the whole chain of links to the final
                    // target. A null result throws, and the general catch below turns that into a
                    // logged null.
                    FileSystemInfoFascade resolved = info.ResolveLinkTarget(true) ?? throw new InvalidOperationException($"Can't resolve link target for path '{info.FullName}'");
                    if (!resolved.Exists)
                    {
                        // For a broken link, inode flags and extended attributes are not queried
                        // and stay empty, while the statx data below is still gathered.
                        isLinkBroken = true;
                        _taskContext.Logger.Debug(nameof(LinuxFilesystemProvider), nameof(GetFilesystemAttributes),
                            "Broken link for '{Path}'", info.FullName);
                    }
                }

                // Note: Notice the use of AT_SYMLINK_NOFOLLOW. If pathname is a symbolic link, do not dereference it: instead return information about the link itself
                StatXResult result = LinuxPlatformInvoke.Statx(0, info.FullName,
                    StatXFlags.AT_SYMLINK_NOFOLLOW,
                    StatXMask.STATX_TYPE | StatXMask.STATX_MODE | StatXMask.STATX_NLINK | StatXMask.STATX_UID | StatXMask.STATX_GID | StatXMask.STATX_ATIME | StatXMask.STATX_MTIME | StatXMask.STATX_CTIME | StatXMask.STATX_INO | StatXMask.STATX_SIZE | StatXMask.STATX_BLOCKS | StatXMask.STATX_BTIME);

                // skip all object types that are not supported by backup systems yet
                bool isFileSupported = UnixShared.IsSupportedFileType(UnixShared.GetFileType(result.Mode));
                if (!isFileSupported)
                {
                    // Unsupported types return early with only the platform tag, before any times,
                    // owner or mode are read.
                    return new NotSupportedFilesystemAttributes(FilesystemAttributeType.Linux);
                }

                DateTimeOffset accessed = GetDateTimeOffsetFromTimeStamp(result.AccessTime);
                DateTimeOffset modified = GetDateTimeOffsetFromTimeStamp(result.LastModificationTime);
                DateTimeOffset attributesChanged = GetDateTimeOffsetFromTimeStamp(result.StatusChangeTime);
                int accessPermission = UnixShared.AccessPermissionFromModeFlag(result.Mode);
                // Birth time may be null when the filesystem does not report it or it can't be
                // converted.
                DateTimeOffset? created = TryGetBirthTime(result, info);
                FilesystemFlag flags = isLinkBroken ? FilesystemFlag.FS_NONE : GetIoctlFlags(info.FullName);
                Dictionary<string, string> extAttributes = isLinkBroken ? new Dictionary<string, string>() : GetExtendedAttributes(info.FullName);

                string? symlink = null;
                if (info.IsLink())
                {
                    ArgumentNullException.ThrowIfNull(info.LinkTarget);
                    // A directory link's target gets a trailing separator so it reads as a
                    // directory: a target "data" becomes "data/", while "data/" and file targets
                    // are kept as they are.
                    symlink = info.IsFile ? info.LinkTarget : info.LinkTarget.EndsWith(Path.DirectorySeparatorChar) ? info.LinkTarget : $"{info.LinkTarget}{Path.DirectorySeparatorChar}";
                }

                return new LinuxFilesystemAttributes(
                    accessed,
                    modified,
                    attributesChanged,
                    created,
                    accessPermission,
                    (int)result.Uid,
                    (int)result.Gid,
                    info.IsLink(),
                    symlink,
                    isFileSupported,
                    flags,
                    extAttributes
                    );
            }
            catch (FileNotFoundException) // ignore User error. File deleted in the process
            {
                // Rethrown so the caller sees that the object vanished, rather than having it
                // logged as unreadable and turned into null.
                throw;
            }
            catch (DirectoryNotFoundException) // ignore User error. Directory deleted in the process
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including a link that can't be resolved, is logged as a
                // warning and reported as null attributes.
                _taskContext.Logger.Warning(nameof(LinuxFilesystemProvider), nameof(GetFilesystemAttributes),
                    ex, "Can't get attributes for '{FullName}'", info.FullName);
                return null;
            }
        }

        /// <summary>
        /// Applies stored metadata to the restored object at Path/Name. Only
        /// LinuxFilesystemAttributes are applied in full; any other attribute kind falls back to a
        /// mode derived from the process umask. Creation and status-change times are not written
        /// back.
        /// </summary>
        public override void SetFilesystemAttributes(MetadataDTO protectedObject)
        {
            ArgumentNullException.ThrowIfNull(protectedObject.Path);
            ArgumentNullException.ThrowIfNull(protectedObject.Name);
            string fullPath = Path.Combine(protectedObject.Path, protectedObject.Name);

            if (string.IsNullOrEmpty(protectedObject.Metadata))
            {
                string objectType = protectedObject.Type == ObjectType.FILE ? "file" : "directory";
                _taskContext.Logger.Warning(nameof(LinuxFilesystemProvider), nameof(SetFilesystemAttributes), "Missing metadata for {Type} '{Path}'", objectType, fullPath);
                return;
            }

            // Prepare attributes
            Models.FilesystemAttributes.FilesystemAttributes? attributes = protectedObject.Metadata.ToFilesystemAttributes();
            // Metadata that does not parse into attributes is skipped without a log entry, unlike
            // missing metadata above.
            if (attributes == null) return;

            if (attributes is LinuxFilesystemAttributes restoreAttributes)
            {
                // Restore attributes
                LinuxPlatformInvoke.Chown(fullPath, restoreAttributes.UserId, restoreAttributes.GroupId);
                // The mode is set after ownership because changing the owner can clear set-user-ID
                // and set-group-ID bits; running chmod afterwards keeps the stored mode.
                ushort mode = UnixShared.ToModeFlags(restoreAttributes.AccessPermission);
                LinuxPlatformInvoke.Chmod(fullPath, mode);
                if (restoreAttributes.ExtendedAttributes != null && restoreAttributes.ExtendedAttributes.Any())
                {
                    SetExtendedAttributes(fullPath, restoreAttributes.ExtendedAttributes);
                }

                // The stored offsets are converted to UTC DateTime values for the .NET time
                // setters.
                File.SetLastWriteTimeUtc(fullPath, restoreAttributes.ModifyTime.UtcDateTime);
                File.SetLastAccessTimeUtc(fullPath, restoreAttributes.AccessTime.UtcDateTime);

                // Setting flags like "immutability" can cause subsequent file system operations to become disabled, so setting them should be the last task performed
                if (restoreAttributes.Flags != FilesystemFlag.FS_NONE)
                {
                    SetIoctlFlags(fullPath, restoreAttributes.Flags!.Value);
                }
            }
            else // restore by default strategy
            {
                // The umask is turned into the same three-digit permission form as the defaults,
                // so both pass through ToModeFlags before masking.
                int defaultUmask = UnixShared.AccessPermissionFromModeFlag(LinuxPlatformInvoke.GetUmask());
                int defaultPermission = protectedObject.Type == ObjectType.FILE ? 666 : 777;
                // Permissions are three-digit numbers read like octal, so the umask's bits are
                // cleared from the mode: with a umask of 022, files get 644 and directories 755;
                // with 027, 640 and 750.
                ushort mode = (ushort)(UnixShared.ToModeFlags(defaultPermission) & ~UnixShared.ToModeFlags(defaultUmask));
                LinuxPlatformInvoke.Chmod(fullPath, mode);
            }
        }

        /// <summary>
        /// Recreates a symbolic link at Path/Name pointing to the stored target. Metadata that is
        /// not Linux attributes is ignored, and no owner, mode or times are applied to the new link
        /// here.
        /// </summary>
        public override void RestoreLink(MetadataDTO protectedObject)
        {
            ArgumentNullException.ThrowIfNull(protectedObject.Path);
            ArgumentNullException.ThrowIfNull(protectedObject.Name);
            string fullPath = Path.Combine(protectedObject.Path, protectedObject.Name);
            // Prepare attributes
            Models.FilesystemAttributes.FilesystemAttributes? attributes = protectedObject.Metadata.ToFilesystemAttributes();
            if (attributes == null) return;

            if (attributes is LinuxFilesystemAttributes linuxFilesystemAttributes)
            {
                ArgumentNullException.ThrowIfNull(linuxFilesystemAttributes.Symlink);
                LinuxPlatformInvoke.Symlink(linuxFilesystemAttributes.Symlink, fullPath);
            }
        }

        /// <summary>
        /// A path is remote when it is at or below a listed mount point: with "/mnt/nfs" listed,
        /// "/mnt/nfs" and "/mnt/nfs/a" are remote but "/mnt/nfs2" is not. A trailing slash is
        /// trimmed before "/" is appended, so a target stored as "/mnt/nfs/" matches the same way.
        /// </summary>
        public override bool IsLocalFilesystem(string path)
        {
            // Note: remoteFilesystems will be NULL only if we don't use RestoreTask (we use BackupTask for example) - in this case, we don't need to check the remote filesystem because Backup can't be called with flag "--no-recursion"
            return _remoteFilesystems == null || !_remoteFilesystems.Any(target => path == target || path.StartsWith(target.TrimEnd('/') + "/"));
        }

        protected override bool IsPathShouldBeScanned(string path)
        {
            // Each root and everything under it is skipped, but not a sibling that only starts
            // with the same letters, such as "/devices" for "/dev".
            foreach (string s in _notScannedPaths)
            {
                if (path == s || path.StartsWith(s + "/"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Mounts reported without a UUID are taken as remote and their mount targets are
        /// collected; a target listed more than once becomes a single set entry.
        /// </summary>
        private async Task<ImmutableHashSet<string>> GetRemoteFilesystemsAsync(CancellationToken cancellationToken)
        {
            FindmntOutput? mounts = await _systemProcessProvider.GetMountInformations(cancellationToken);
            return mounts.Filesystems
                .Where(w => w.UUID == null)
                .Select(s => s.Target)
                .ToImmutableHashSet();
        }

        /// <summary>
        /// Reads the inode flag word through FS_IOC_GETFLAGS on a read-only descriptor. Any
        /// failure, such as a filesystem without that ioctl, yields FS_NONE and a debug log. Once
        /// opened, the descriptor is closed in finally.
        /// </summary>
        private FilesystemFlag GetIoctlFlags(string filename)
        {
            // we detect "bit based" Ioctl flags because they are guaranteed by the operating system design (and OS is not omnipotence :))
            int descriptor = 0;
            try
            {
                descriptor = LinuxPlatformInvoke.Open(filename, OpenFlags.O_RDONLY);
                return LinuxPlatformInvoke.Ioctl_iflags(descriptor, IoctlRequest.FS_IOC_GETFLAGS);
            }
            catch (Exception ex)
            {
                _taskContext.Logger.Debug(nameof(LinuxFilesystemProvider), nameof(GetIoctlFlags),
                    ex, "Can't get Ioctl flags for '{Path}'", filename);
                return FilesystemFlag.FS_NONE;
            }
            finally
            {
                if (descriptor != 0)
                    LinuxPlatformInvoke.Close(descriptor);
            }
        }

        /// <summary>
        /// Copies every extended attribute name and the value GetXAttr returns for it into a
        /// dictionary. If listing or any single read fails, the partial result is dropped and an
        /// empty dictionary is returned.
        /// </summary>
        private Dictionary<string, string> GetExtendedAttributes(string filename)
        {
            try
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                string[] names = LinuxPlatformInvoke.ListXAttr(filename);
                foreach (string attributeName in names)
                {
                    string value = LinuxPlatformInvoke.GetXAttr(filename, attributeName);
                    result[attributeName] = value;
                }
                return result;
            }
            catch (Exception ex)
            {
                _taskContext.Logger.Debug(nameof(LinuxFilesystemProvider), nameof(GetExtendedAttributes),
                    ex, "Can't get extended attributes for '{Path}'", filename);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Writes the whole flag word in one FS_IOC_SETFLAGS call. Only if that is rejected does it
        /// fall back to applying the flags one by one on the same open descriptor, which is closed
        /// afterwards either way.
        /// </summary>
        private void SetIoctlFlags(string filename, FilesystemFlag flags)
        {
            /*
             * tst# ./readflags test 981
             * flags = 0x032000
             * tst# ./setflags test R 0 981
             * Period: Errno 1 Operation not permitted
             * tst# ./readflags test 981
             * flags = 0x112000
             */
            int descriptor = 0;
            try
            {
                descriptor = LinuxPlatformInvoke.Open(filename, OpenFlags.O_RDONLY);
                LinuxPlatformInvoke.Ioctl_iflags(descriptor, IoctlRequest.FS_IOC_SETFLAGS, flags);
            }
            catch (Exception ex)
            {
              _taskContext.Logger.Debug(nameof(LinuxFilesystemProvider), nameof(SetIoctlFlags), ex, "Can't set all flags for '{Path}'", filename);
              // try to set flags independently, unless the file could not even be opened
              if (descriptor != 0)
                  SetIoctlFlagsIndividually(descriptor, flags, filename);
            }
            finally
            {
                if (descriptor != 0)
                    LinuxPlatformInvoke.Close(descriptor);
            }
        }

        /// <summary>
        /// FS_IOC_SETFLAGS replaces the whole flag word, so each call sends every flag accepted so
        /// far plus the next one; sending a lone flag would clear the earlier ones. With A, B and C
        /// where B is refused, the calls are A, A|B (fails) and A|C, leaving A|C set.
        /// </summary>
        private void SetIoctlFlagsIndividually(int fileDescriptor, FilesystemFlag flags, string filename)
        {
            FilesystemFlag appliedFlags = FilesystemFlag.FS_NONE;
            foreach (FilesystemFlag flag in flags.GetFlags())
            {
                try
                {
                    LinuxPlatformInvoke.Ioctl_iflags(fileDescriptor, IoctlRequest.FS_IOC_SETFLAGS, appliedFlags | flag);
                    appliedFlags |= flag;
                }
                catch (Exception ex)
                {
                    _taskContext.Logger.Debug(nameof(LinuxFilesystemProvider), nameof(SetIoctlFlags), ex, "Can't set flag '{Flag}' for '{Path}'", flag, filename);
                }
            }
        }

        /// <summary>
        /// Each attribute is written on its own, so one rejected name or value is logged and the
        /// rest are still tried.
        /// </summary>
        private void SetExtendedAttributes(string filename, Dictionary<string, string> attributes)
        {
            foreach ((string attributeName, string value) in attributes)
            {
                try
                {
                    LinuxPlatformInvoke.SetXAttr(filename, attributeName, value);
                }
                catch (Exception ex)
                {
                    _taskContext.Logger.Debug(nameof(LinuxFilesystemProvider), nameof(SetExtendedAttributes), ex, "Can't set attribute '{AttributeName}' for '{Path}'", attributeName, filename);
                }
            }
        }

        /// <summary>
        /// statx reports in Mask which fields it actually filled; without STATX_BTIME the
        /// filesystem gave no birth time and null is returned. A value that can't be converted is
        /// logged and also gives null instead of failing the whole object.
        /// </summary>
        private DateTimeOffset? TryGetBirthTime(StatXResult statXResult, FileSystemInfoFascade fileInfo)
        {
            if (!statXResult.Mask.HasFlag(StatXMask.STATX_BTIME))
                return null;

            try
            {
                return GetDateTimeOffsetFromTimeStamp(statXResult.CreationTime);
            }
            catch
            {
                _taskContext.Logger.Warning(nameof(LinuxFilesystemProvider), nameof(GetFilesystemAttributes),"Incorrect birth time second '{Seconds}' for '{Path}'", statXResult.CreationTime.Seconds, fileInfo.FileInfo?.FullName ?? fileInfo.DirectoryInfo?.FullName ?? "");
                return null;
            }
        }

        /// <summary>
        /// Whole seconds become milliseconds and nanoseconds are truncated to milliseconds: 12 s
        /// and 345678901 ns give 12000 + 345 = 12345 ms.
        /// </summary>
        private static long GetMillisecondsFromStatXTimestamp(StatxTimeStamp timestamp)
        {
            long seconds = timestamp.Seconds * 1000;
            uint milliseconds = timestamp.Nanoseconds / 1000000;
            return seconds + milliseconds; // Convert to Unix ms;
        }

        /// <summary>
        /// Converts through Unix milliseconds, so any sub-millisecond precision is lost.
        /// </summary>
        private static DateTimeOffset GetDateTimeOffsetFromTimeStamp(StatxTimeStamp timestamp)
        {
            return GetMillisecondsFromStatXTimestamp(timestamp).UnixMillisecondsToDateTimeOffset();
        }
    }
}
