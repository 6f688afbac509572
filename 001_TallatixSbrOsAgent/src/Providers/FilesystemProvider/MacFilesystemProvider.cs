/*
 * Reads and restores Unix metadata for files, directories and symbolic links on macOS through
 * native calls, as a platform variant of FilesystemProviderBase. During backup,
 * GetFilesystemAttributes turns a stat result and the extended attributes into a
 * MacFilesystemAttributes record. During restore, SetFilesystemAttributes and RestoreLink read
 * that record back from a MetadataDTO. Extended attribute values are stored as Base64 text so raw
 * bytes survive the round trip. No mount information is loaded, every path counts as local, and
 * neither inode flags nor file times are restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Mac;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider
{
    internal class MacFilesystemProvider : FilesystemProviderBase
    {
        private readonly ITaskProcessingContext _taskContext;
        /// <summary>
        /// Roots that IsPathShouldBeScanned excludes, together with everything beneath them.
        /// </summary>
        private readonly string[] _notScannedPaths = { "/dev", "/proc", "/run", "/sys" }; // temporary workaround

        public MacFilesystemProvider(ITaskProcessingContext taskContext)
            : base(taskContext)
        {
            _taskContext = taskContext;
        }

        /// <summary>
        /// Returns null on any failure other than a vanished file or directory, which is rethrown.
        /// Returns NotSupportedFilesystemAttributes for file types outside UnixShared's supported
        /// set.
        /// </summary>
        public override FilesystemAttributes? GetFilesystemAttributes(FileSystemInfoFascade info)
        {
            try
            {
                bool isLinkBroken = false;
                /*
                 * Workaround for getting attributes of a symlink for C#
                 * We mask class methods (like FileInfo.Lenght) to stat(2) command Stat(string filename)
                 * Stat() - stat() shall obtain information about the named file and write it to the area pointed to by the buf argument
                 * We can find inside stat(2) method: "If the named file is a symbolic link, the stat() function return the attributes of the link itself, not the file that it refers to"
                 */
                if (info.IsLink())
                {
                    // Follows the full chain of links; a null result throws and is caught below as
                    // a logged null.
                    FileSystemInfoFascade resolved = info.ResolveLinkTarget(true) ?? throw new InvalidOperationException($"Can't resolve link target for path '{info.FullName}'");
                    if (!resolved.Exists)
                    {
                        // A broken link is logged as a warning, and its extended attributes are
                        // left empty instead of being read.
                        isLinkBroken = true;
                        _taskContext.Logger.Warning(nameof(MacFilesystemProvider), nameof(GetFilesystemAttributes), "Broken link for '{Path}'", info.FullName);
                    }
                }

                StatResult result = MacPlatformInvoke.Stat(info.FullName);

                // skip all object types that are not supported by backup systems yet
                bool isFileSupported = UnixShared.IsSupportedFileType(UnixShared.GetFileType(result.st_mode));
                if (!isFileSupported)
                {
                    return new NotSupportedFilesystemAttributes(FilesystemAttributeType.Mac);
                }

                DateTimeOffset accessed = GetDateTimeOffsetFromTimeStamp(result.st_atimespec);
                DateTimeOffset modified = GetDateTimeOffsetFromTimeStamp(result.st_mtimespec);
                DateTimeOffset attributesChanged = GetDateTimeOffsetFromTimeStamp(result.st_ctimespec);
                // The birth time is read without a presence check; if its conversion throws, the
                // general catch makes the whole result null.
                DateTimeOffset birth = GetDateTimeOffsetFromTimeStamp(result.st_birthtimespec);
                int accessPermission = UnixShared.AccessPermissionFromModeFlag(result.st_mode);

                Dictionary<string, string> extAttributes = isLinkBroken ? new Dictionary<string, string>() : GetExtendedAttributes(info.FullName);

                // The link target is stored exactly as read, without the trailing separator that
                // the Linux variant adds for directory links.
                return new MacFilesystemAttributes(
                    accessed,
                    modified,
                    attributesChanged,
                    birth,
                    accessPermission,
                    (int)result.st_uid,
                    (int)result.st_gid,
                    info.IsLink(),
                    info.LinkTarget,
                    isFileSupported,
                    extAttributes
                    );
            }
            catch (FileNotFoundException) // ignore User error. File deleted in the process
            {
                // Rethrown so the caller can tell a deleted object from one whose attributes could
                // not be read.
                throw;
            }
            catch (DirectoryNotFoundException) // ignore User error. Directory deleted in the process
            {
                throw;
            }
            catch (Exception ex)
            {
                _taskContext.Logger.Warning(nameof(MacFilesystemProvider), nameof(GetFilesystemAttributes), ex, "Can't get attributes for '{FullName}'", info.FullName);
                return null;
            }
        }

        /// <summary>
        /// Applies owner, mode and extended attributes from Mac metadata; the file times and birth
        /// time in the record are not written back. Any other attribute kind gets only a default
        /// mode based on the umask.
        /// </summary>
        public override void SetFilesystemAttributes(MetadataDTO protectedObject)
        {
            ArgumentNullException.ThrowIfNull(protectedObject.Path);
            ArgumentNullException.ThrowIfNull(protectedObject.Name);
            string fullPath = Path.Combine(protectedObject.Path, protectedObject.Name);

            if (string.IsNullOrEmpty(protectedObject.Metadata))
            {
                string objectType = protectedObject.Type == ObjectType.FILE ? "file" : "directory";
                _taskContext.Logger.Warning(nameof(MacFilesystemProvider), nameof(SetFilesystemAttributes), "Missing metadata for {Type} '{Path}'", objectType, fullPath);
                return;
            }

            // Prepare attributes
            Models.FilesystemAttributes.FilesystemAttributes? attributes = protectedObject.Metadata.ToFilesystemAttributes();
            // Metadata that does not parse into attributes is skipped silently, unlike missing
            // metadata above.
            if (attributes == null) return;

            if (attributes is MacFilesystemAttributes restoreAttributes)
            {
                // Restore attributes
                MacPlatformInvoke.Chown(fullPath, restoreAttributes.UserId, restoreAttributes.GroupId);
                // The mode is applied after ownership, since changing the owner can clear
                // set-user-ID and set-group-ID bits.
                ushort mode = UnixShared.ToModeFlags(restoreAttributes.AccessPermission);
                MacPlatformInvoke.Chmod(fullPath, mode);

                if (restoreAttributes.ExtendedAttributes != null && restoreAttributes.ExtendedAttributes.Any())
                {
                    SetExtendedAttributes(fullPath, restoreAttributes.ExtendedAttributes);
                }
            }
            else // restore by default strategy
            {
                int defaultUmask = UnixShared.AccessPermissionFromModeFlag(MacPlatformInvoke.GetUmask());
                int defaultPermission = protectedObject.Type == ObjectType.FILE ? 666 : 777;
                // The umask's bits are cleared from the mode: with a umask of 022, files get 644
                // and directories 755; with 027, 640 and 750. Owner and extended attributes are
                // left alone.
                ushort mode = (ushort)(UnixShared.ToModeFlags(defaultPermission) & ~UnixShared.ToModeFlags(defaultUmask));
                MacPlatformInvoke.Chmod(fullPath, mode);
            }
        }

        /// <summary>
        /// Creates a symbolic link at Path/Name pointing to the stored target. Non-Mac metadata is
        /// ignored, and nothing else is applied to the link.
        /// </summary>
        public override void RestoreLink(MetadataDTO protectedObject)
        {
            ArgumentNullException.ThrowIfNull(protectedObject.Path);
            ArgumentNullException.ThrowIfNull(protectedObject.Name);
            string fullPath = Path.Combine(protectedObject.Path, protectedObject.Name);
            // Prepare attributes
            Models.FilesystemAttributes.FilesystemAttributes? attributes = protectedObject.Metadata.ToFilesystemAttributes();
            if (attributes == null) return;

            if (attributes is MacFilesystemAttributes macFilesystemAttributes)
            {
                ArgumentNullException.ThrowIfNull(macFilesystemAttributes.Symlink);
                MacPlatformInvoke.Symlink(macFilesystemAttributes.Symlink, fullPath);
            }
        }

        /// <summary>
        /// No mount lookup is done on this platform, so every path is reported as local.
        /// </summary>
        public override bool IsLocalFilesystem(string path)
        {
            return true;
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
        /// Values are Base64-encoded because Getxattr returns raw bytes. If listing or any read
        /// fails, the partial dictionary is discarded and an empty one is returned.
        /// </summary>
        private Dictionary<string, string> GetExtendedAttributes(string filename)
        {
            try
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                string[] names = MacPlatformInvoke.Listxattr(filename).ToArray();
                foreach (string attributeName in names)
                {
                    string value = Convert.ToBase64String(MacPlatformInvoke.Getxattr(filename, attributeName));
                    result[attributeName] = value;
                }

                return result;
            }
            catch (Exception ex)
            {
                _taskContext.Logger.Debug(nameof(MacFilesystemProvider), nameof(GetExtendedAttributes), ex, "Can't get extended attributes for '{Path}'", filename);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Probes for Full Disk Access by listing a directory that macOS shields without it. An
        /// UnauthorizedAccessException means access is missing; any other exception propagates to
        /// the caller.
        /// </summary>
        public static bool HasFullDiskAccess()
        {
            try
            {
                Directory.EnumerateFileSystemEntries("/Library/Application Support/com.apple.TCC"); // directory protected by SIP
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each value is decoded from Base64 before it is written. A bad encoding or a rejected
        /// attribute is logged, and the loop moves on to the next one.
        /// </summary>
        private void SetExtendedAttributes(string filename, Dictionary<string, string> attributes)
        {
            foreach ((string attributeName, string value) in attributes)
            {
                try
                {
                    byte[] newValue = Convert.FromBase64String(value);
                    MacPlatformInvoke.Setxattr(filename, attributeName, newValue);
                }
                catch (Exception ex)
                {
                    _taskContext.Logger.Debug(nameof(MacFilesystemProvider), nameof(SetExtendedAttributes), ex, "Can't set attribute '{AttributeName}' for '{Path}'", attributeName, filename);
                }
            }
        }

        /// <summary>
        /// Seconds become milliseconds and nanoseconds are truncated to milliseconds: 12 s and
        /// 345678901 ns give 12345 ms, with the sub-millisecond remainder dropped.
        /// </summary>
        private static long GetMillisecondsFromStatTimestamp(StatTimeStamp timestamp)
        {
            long seconds = timestamp.Seconds * 1000;
            long milliseconds = timestamp.Nanoseconds / 1000000;
            return seconds + milliseconds; // Convert to Unix ms;
        }

        private static DateTimeOffset GetDateTimeOffsetFromTimeStamp(StatTimeStamp timestamp)
        {
            return GetMillisecondsFromStatTimestamp(timestamp).UnixMillisecondsToDateTimeOffset();
        }
    }
}
