/*
 * Carries a filesystem entry, its attributes and the backup action chosen for it, with settable
 * retry flag and count for later attempts.
 */
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;

namespace Tallatix.Sbr.OsAgent.Models;

internal record FilteredObject(
		FileSystemInfoFascade FileSystemInfo,
		FilesystemAttributes Attributes,
		BackupAction BackupAction
	)
	: IRetryable
{
	public bool ShouldRetry { get; set; }
	public int RetryCount { get; set; }
}
