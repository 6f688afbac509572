/*
 * Pairs two backup data sources, named Initial and Subsequent, in one immutable record.
 */
namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources;

internal sealed record BackupDataSourcePlan(IBackupDataSource Initial, IBackupDataSource Subsequent);
