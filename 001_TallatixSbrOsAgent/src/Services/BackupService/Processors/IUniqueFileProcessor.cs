/*
 * Marks a file as being processed by its full name, and unmarks it.
 */
namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors
{
    interface IUniqueFileProcessor
    {
        bool MarkProcessingFile(string fullName);
        void UnmarkProcessingFile(string fullName);
    }
}
