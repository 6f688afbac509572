/*
 * Declares the agent's calls to the server: registration, task polling and state reports, sending
 * directories, file metadata and file content, restore downloads, deletions, heartbeats and the
 * metadata database. Every call takes a CancellationToken. Restore metadata arrives as an async
 * stream, and file content moves as Stream values in both directions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Models;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService;

internal interface IRestClient
{
    /// <summary>
    /// How the connection to the server is made, as App logs it at start.
    /// </summary>
    RestClientConfiguration Configuration { get; }
    Task<RegisterResponse> AuthRegisterAsync(RegisterRequest request, CancellationToken cancellationToken);
    Task<ReRegisterResponse> AuthReRegisterAsync(ReRegisterRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// NewTask, RunningTasks and FeatureToggles may each be null, so callers must null-check every
    /// element.
    /// </summary>
    Task<(NextTaskResponse? NewTask, List<string>? RunningTasks, List<NextTaskFeatureToggleDTO>? FeatureToggles)> GetNextTaskCatchAllAsync(CancellationToken cancellationToken);
    /// <summary>
    /// This overload takes an explicit task guid; the overload below has none, so the
    /// implementation decides which task it reports on.
    /// </summary>
    Task TaskSendStateAsync(string taskGuid, TaskStateType type, List<TaskStateErrorCodeDTO> errorCodes, DateTimeOffset? timeStamp, CancellationToken cancellationToken);
    Task TaskSendStateAsync(TaskStateType type, List<TaskStateErrorCodeDTO> errorCodes, DateTimeOffset? timeStamp, CancellationToken cancellationToken);
    Task<List<BackupDirectoryResponse>> ProtectedObjectDirSendAsync(List<DirMetadataRequest> request, CancellationToken cancellationToken);
    /// <summary>
    /// Sends the content of the given stream under a transfer guid; ProtectedObjectCancelSendAsync
    /// takes the same kind of guid.
    /// </summary>
    Task ProtectedObjectSendAsync(string transferGuid, Stream stream, CancellationToken cancellationToken);
    /// <summary>
    /// filterObjects is optional and comes after the token, unlike every other parameter here, so
    /// pass it by name or after the token.
    /// </summary>
    Task<List<ProtectedObjectDTO>> ProtectedObjectGetChildren(string objectGuid, CancellationToken cancellationToken, FilterObjects? filterObjects = null);
    /// <summary>
    /// Returns an IAsyncEnumerable, so callers read restore metadata with await foreach instead of
    /// receiving one list.
    /// </summary>
    IAsyncEnumerable<RestoreMetadataDTO> ProtectedObjectsMetadataGetAsync(CancellationToken cancellationToken);
    Task<Stream> ProtectedObjectsTransferGetAsync(MetadataDTO metadata, CancellationToken cancellationToken);
    Task ProtectedObjectsTransferFinishedAsync(List<(string PoGuid, string PovGuid)> guids, CancellationToken cancellationToken);
    Task<List<ProtectedObjectFileMetadataResponse>> ProtectedObjectMetadataBatchSendAsync(List<FileMetadataRequest> metadataRequestList, CancellationToken cancellationToken);
    Task<ProtectedObjectDTO> ProtectedObjectsGetAsync(string objectGuid, CancellationToken cancellationToken);
    Task TaskSendBackupProgressAsync(BackupTaskProgressRequest request, CancellationToken cancellationToken);
    Task TaskSendRestoreProgressAsync(RestoreTaskProgressRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Returns an async job guid response rather than a finished deletion; AsyncJobStatusAsync
    /// takes a job id and returns its Status.
    /// </summary>
    Task<AsyncJobGuidResponse> ProtectedObjectDeleteDirectoryAsync(string protectedObjectGuid, CancellationToken cancellationToken);
    Task<Status> AsyncJobStatusAsync(string jobId, CancellationToken cancellationToken);
    Task ProtectedObjectDeleteFileAsync(string protectedObjectGuid, CancellationToken cancellationToken);
    Task AgentSendHeartBeatAsync(string agentGuid, CancellationToken cancellationToken);
    Task ProtectedObjectCancelSendAsync(string transferGuid, CancellationToken cancellationToken);
    /// <summary>
    /// Preparing the database also returns an async job guid response, while download and release
    /// take no id.
    /// </summary>
    Task<AsyncJobGuidResponse> MetadataDatabasePrepareAsync(CancellationToken cancellationToken);
    Task<Stream> MetadataDatabaseDownloadAsync(CancellationToken cancellationToken);
    Task MetadataDatabaseReleaseAsync(CancellationToken cancellationToken);
}
