/*
 * Wraps the server's generated ApiClient so the agent can register, poll for tasks, report task
 * state and progress, upload and download protected-object data in chunks, and exchange metadata.
 * Both constructors build one request adapter whose HttpClient chains an HTTP/2 handler, Kiota's
 * default handlers, a server-exception handler and a timeout handler, with no HttpClient-wide
 * timeout; the ApiClient and the raw-stream helper share that adapter. Most requests carry the
 * task GUID fixed at construction as a header. Several calls run their own retry loops:
 * staging-full errors retry up to a fixed count, state sends and chunk timeouts up to the
 * configured RetryCount, and next-task polling retries forever through a Polly policy. When no
 * handler is injected, the certificate callback stores the first server certificate seen and
 * afterwards accepts only byte-identical ones.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Polly;
using Polly.Retry;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Streams;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Extensions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Models;
using Tallatix.Sbr.OsServer;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService;

internal class RestClient : IRestClient
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes per upload or download request unless the public
    /// constructor passes another size.
    /// </summary>
    private const int DefaultChunkSize = 16 * 1024 * 1024;
    /// <summary>
    /// Attempts allowed per call while the server reports NO_SPACE_ON_STAGING; waits follow
    /// failures 1 to 719, and the 720th failure is rethrown, so the longest stall is 719 times
    /// NoSpaceOnStagingWaitTime.
    /// </summary>
    private const int NoSpaceOnStagingRetryCount = 720;

    /// <summary>
    /// Matches the Factory delegate; the configuration carries just the given server address, every
    /// other setting is what a fresh ConfigurationProvider holds.
    /// </summary>
    public static IRestClient Create(IOperatingSystemProvider osProvider, ILogger logger,
        ITokenManager tokenManager, string taskGuid, string serverAddress)
    {
        return new RestClient(new ConfigurationProvider { ServerAddress = serverAddress }, osProvider, logger,
            tokenManager, taskGuid);
    }

    public static IRestClient Create(IConfigurationProvider configuration, IOperatingSystemProvider osProvider,
        ILogger logger, ITokenManager tokenManager, string taskGuid)
    {
        return new RestClient(configuration, osProvider, logger, tokenManager, taskGuid);
    }

    /// <summary>
    /// Pause between next-task retries and between polls that return no metadata.
    /// </summary>
    private readonly TimeSpan _retryTimespan = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Wait after a failed state send or a timed-out chunk upload before the next attempt.
    /// </summary>
    private readonly TimeSpan _serverTimeoutWaitTime = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Set through request options on each chunk upload; the HttpClient timeout is infinite, so
    /// per-request limits come from these values.
    /// </summary>
    private readonly TimeSpan _transferTimeout = TimeSpan.FromMinutes(5);
    private readonly TimeSpan _metadataTimeout = TimeSpan.FromMinutes(3);

    private readonly int _chunkSize = DefaultChunkSize;

    private readonly IConfigurationProvider _configuration;
    private readonly AsyncRetryPolicy _getNextTaskPolicy;
    private readonly ILogger _logger;
    private readonly ITokenManager _tokenManager;
    private readonly string _taskGuid;
    private readonly IRequestAdapter _requestAdapter;
    private readonly ApiClient _apiClient;
    private readonly SemaphoreSlim _certificateSemaphore = new (1);
    private readonly IOperatingSystemProvider _osProvider;

    /// <summary>
    /// Unlike the private constructor, lets callers choose the chunk size and inject a message
    /// handler; an injected handler replaces the default HttpClientHandler and with it the
    /// certificate callback.
    /// </summary>
    public RestClient(IConfigurationProvider configuration, IOperatingSystemProvider osProvider, ITaskProcessingContext taskContext,
        ITokenManager tokenManager, int chunkSize = DefaultChunkSize, HttpMessageHandler? handler = null)
    {
        _configuration = configuration;
        _chunkSize = chunkSize;
        _logger = taskContext.Logger;
        _tokenManager = tokenManager;
        _taskGuid = taskContext.TaskGuid;
        _osProvider = osProvider;

        // Runs after the fields above are set because CreateRequestAdapter passes _logger,
        // _configuration, _osProvider and _tokenManager to the handlers and auth provider; the
        // ApiClient then needs the finished adapter.
        _requestAdapter = CreateRequestAdapter(handler);
        _apiClient = CreateClient(_requestAdapter);

        _getNextTaskPolicy = CreateNextTaskHandlePolicy();
    }

    private RestClient(IConfigurationProvider configuration, IOperatingSystemProvider osProvider, ILogger logger,
        ITokenManager tokenManager, string taskGuid)
    {
        _configuration = configuration;
        _logger = logger;
        _tokenManager = tokenManager;
        _taskGuid = taskGuid;
        _osProvider = osProvider;

        _requestAdapter = CreateRequestAdapter();
        _apiClient = CreateClient(_requestAdapter);

        _getNextTaskPolicy = CreateNextTaskHandlePolicy();
    }

    /// <summary>
    /// Recomputed on every read. ProxyEnabled is true only when the server address parses as an
    /// absolute URI and the default proxy does not bypass it, so a relative or unparsable address
    /// reports false.
    /// </summary>
    public RestClientConfiguration Configuration => new(
        AcceptInvalidCertificate: true,
        ProxyEnabled: Uri.TryCreate(_configuration.ServerAddress, UriKind.Absolute, out var uri) && !HttpClient.DefaultProxy.IsBypassed(uri),
        AuthenticationRequired: HttpClient.DefaultProxy.Credentials is not null);

    public delegate IRestClient Factory(IOperatingSystemProvider osProvider, ILogger logger,
        ITokenManager tokenManager, string taskGuid, string serverAddress);

    public delegate IRestClient FactoryWithConfiguration(IConfigurationProvider configuration,
        IOperatingSystemProvider osProvider, ILogger logger, ITokenManager tokenManager, string taskGuid);

    #region AUTH

    /// <summary>
    /// ResponseOrException turns a null body into InvalidOperationException, so callers always get
    /// a response object.
    /// </summary>
    public async Task<RegisterResponse> AuthRegisterAsync(RegisterRequest request, CancellationToken cancellationToken)
    {
        return ResponseOrException(await _apiClient.Auth.Register.PostAsync(request, null, cancellationToken));
    }

    public async Task<ReRegisterResponse>
        AuthReRegisterAsync(ReRegisterRequest request, CancellationToken cancellationToken)
    {
        return ResponseOrException(await _apiClient.Auth.ReRegister.PostAsync(request, null, cancellationToken));
    }

    #endregion


    #region TASKS

    /// <summary>
    /// The policy retries transient failures with 3-second pauses without limit, so this returns
    /// only on success, cancellation or a failure the policy does not handle. Registration errors
    /// are rethrown; everything else becomes an all-null tuple.
    /// </summary>
    public async Task<(NextTaskResponse? NewTask, List<string>? RunningTasks, List<NextTaskFeatureToggleDTO>?
        FeatureToggles)> GetNextTaskCatchAllAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            // The lambda runs once per attempt, so each retry builds a fresh request with the
            // agent GUID header.
            var nextTask = await _getNextTaskPolicy.ExecuteAsync(_ => _apiClient.Tasks.Next.GetAsync(c =>
            {
                c.Headers.Add(HeaderNames.AgentGuid, _configuration.AgentGuid);
            }, cancellationToken), cancellationToken);

            // A null body from the server leaves all three elements null, the same as the failure
            // paths.
            return (nextTask?.NewTask, nextTask?.RunningTasks, nextTask?.FeatureToggles);
        }
        catch (ServerException e)
            when (e.ErrorResponse.ErrorCode is (int)ErrorCode.AGENT_IS_DECOMMISSIONED or (int)ErrorCode.AGENT_NOT_REGISTERED)
        {
            // This filter must stay above the general catch, otherwise decommission and
            // not-registered errors would be logged and swallowed.
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this caller's token returns quietly; OperationCanceledException
            // from other sources falls through and is logged.
            return (null, null, null);
        }
        catch (Exception e)
        {
            _logger.Error(nameof(RestClient), nameof(GetNextTaskCatchAllAsync), e);
            return (null, null, null);
        }
    }

    /// <summary>
    /// Reports state for any task GUID given, while the next overload uses the GUID fixed at
    /// construction; both pass the PUT as a delegate to the shared loop.
    /// </summary>
    public Task TaskSendStateAsync(string taskGuid, TaskStateType type,
        List<TaskStateErrorCodeDTO>? errorCodes, DateTimeOffset? timeStamp,
        CancellationToken cancellationToken)
    {
        return TaskSendStateAsync(type, errorCodes, timeStamp, async (request, action, token)
            => await _apiClient.Tasks[taskGuid].State.PutAsync(request, action, token), cancellationToken);
    }

    public Task TaskSendStateAsync(TaskStateType type, List<TaskStateErrorCodeDTO>? errorCodes,
        DateTimeOffset? timeStamp,
        CancellationToken cancellationToken)
    {
        return TaskSendStateAsync(type, errorCodes, timeStamp,
            async (request, action, token) =>
                await _apiClient.Tasks[_taskGuid].State.PutAsync(request, action, token), cancellationToken);
    }

    /// <summary>
    /// Each attempt sends the state, reads the async job GUID from the reply and polls that job
    /// every 5 seconds until it reports finished. Any exception counts as a failed attempt: with
    /// RetryCount 3, attempts one and two fail and wait a minute each, and the third failure is
    /// rethrown; with RetryCount 0 the first failure is rethrown.
    /// </summary>
    private async Task TaskSendStateAsync(TaskStateType type, List<TaskStateErrorCodeDTO>? errorCodes,
        DateTimeOffset? timeStamp,
        Func<TaskStateRequest, Action<RequestConfiguration<DefaultQueryParameters>>?, CancellationToken,
                Task<AsyncJobGuidResponse?>>
            apiClientPutAsync, CancellationToken cancellationToken)
    {
        // The timestamp travels as Unix milliseconds; a null timestamp stays null.
        var taskStateRequest = new TaskStateRequest
        {
            Type = type,
            ErrorCodes = errorCodes,
            AgentDbTimestamp = timeStamp?.ToUnixTimeMilliseconds()
        };

        var currentRetryCount = 0;
        do
        {
            currentRetryCount++;
            try
            {
                var response = await apiClientPutAsync.Invoke(taskStateRequest, null, cancellationToken);
                // A reply without a job GUID throws here and goes through the same retry path as a
                // network failure.
                var jobGuid = response?.AsyncJobGuid ?? throw new InvalidOperationException(
                    $"Missing 'AsyncJobGuid'");

                var asyncStatus = await AsyncJobStatusAsync(jobGuid, cancellationToken);
                // A status with Finished null cannot be polled, so it throws and counts as a
                // failed attempt.
                ArgumentNullException.ThrowIfNull(asyncStatus.Finished);

                while (!cancellationToken.IsCancellationRequested && asyncStatus.Finished == false)
                {
                    _logger.Warning(nameof(RestClient), nameof(TaskSendStateAsync),
                        "Waiting for server to send status");
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

                    asyncStatus = await AsyncJobStatusAsync(jobGuid, cancellationToken);
                    ArgumentNullException.ThrowIfNull(asyncStatus.Finished);
                }

                // Only an explicit false fails; a null Success after Finished is treated as
                // success.
                if (asyncStatus.Success == false)
                {
                    throw new InvalidOperationException(
                        $"Sending status is not success. Error: '{asyncStatus.Error}'");
                }

                // Leaves the retry loop once the job finished without reporting failure.
                break;
            }
            catch (Exception e)
            {
                if (currentRetryCount >= _configuration.RetryCount)
                {
                    throw;
                }

                _logger.Warning(nameof(RestClient), nameof(TaskSendStateAsync), e,
                    "Can't send task state, waiting for {Time} (#{CurrentRetryCount})", _serverTimeoutWaitTime,
                    currentRetryCount);
                // Waits _serverTimeoutWaitTime through the DelayNotFail extension before the next
                // attempt.
                await _serverTimeoutWaitTime.DelayNotFail(cancellationToken);
            }
        } while (!cancellationToken.IsCancellationRequested && currentRetryCount <= _configuration.RetryCount);
    }

    #endregion

    /// <summary>
    /// Only NO_SPACE_ON_STAGING is retried, waiting NoSpaceOnStagingWaitTime between attempts; any
    /// other error propagates at once.
    /// </summary>
    public async Task<List<BackupDirectoryResponse>> ProtectedObjectDirSendAsync(
        List<DirMetadataRequest> request, CancellationToken cancellationToken)
    {
        var currentRetryCount = 0;
        do
        {
            currentRetryCount++;
            try
            {
                return ResponseOrException(await _apiClient.ProtectedObjects.Dir.Metadata.PostAsync(request,
                    c => { c.Headers.Add(HeaderNames.TaskGuid, _taskGuid); }, cancellationToken))!;
            }
            catch (ServerException e) when (e.ErrorResponse.ErrorCode is (int)ErrorCode.NO_SPACE_ON_STAGING)
            {
                if (currentRetryCount >= NoSpaceOnStagingRetryCount)
                {
                    throw;
                }

                _logger.Warning(nameof(RestClient), nameof(ProtectedObjectDirSendAsync),
                    "'{Message}' waiting for {Time} (#{CurrentRetryCount})",
                    e.ErrorResponse.Message, _configuration.NoSpaceOnStagingWaitTime, currentRetryCount);
                await _configuration.NoSpaceOnStagingWaitTime.DelayNotFail(cancellationToken);
            }
        } while (!cancellationToken.IsCancellationRequested);

        // Reached only when the token is cancelled between staging retries, so no directory
        // responses exist to return.
        throw new InvalidOperationException("Bad function exit");
    }

    #region PROTECTED OBJECTS

    /// <summary>
    /// Uploads from the stream's current position in chunks of at most _chunkSize, each with a
    /// Content-Range header. With a 40 MiB stream and 16 MiB chunks the ranges are 0-16777215,
    /// 16777216-33554431 and 33554432-41943039, each out of 41943040. Seeking is required because
    /// ranges come from Position and a RangeException rewinds the stream.
    /// </summary>
    public async Task ProtectedObjectSendAsync(string transferGuid, Stream stream,
        CancellationToken cancellationToken)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        if (stream.CanSeek == false)
        {
            throw new ArgumentException("Stream should be seekable", nameof(stream));
        }

        // Set true after a RangeException, which makes the outer loop run the upload again; a
        // normal finish sets it false so the method returns.
        bool shouldExitLoop;
        do
        {
            try
            {
                do
                {
                    // Whichever is smaller of the remaining bytes and _chunkSize, so the last
                    // chunk carries the remainder.
                    long currentChunkSize = stream.Length - stream.Position > _chunkSize
                        ? _chunkSize
                        : stream.Length - stream.Position;
                    long fromPosition = stream.Position;

                    var buffer = new byte[currentChunkSize];
                    int bytesRead;
                    // ReadAsync may return fewer bytes than requested, so the loop keeps reading
                    // into the buffer until the whole chunk is filled.
                    for (bytesRead = 0; bytesRead < currentChunkSize;)
                    {
                        long bytesToRead = currentChunkSize - bytesRead;
                        bytesRead += await stream.ReadAsync(buffer.AsMemory(bytesRead, (int)bytesToRead),
                            cancellationToken);
                    }

                    // After reading, Position is one past the last byte sent, so Position - 1 is
                    // the inclusive range end; the clamp keeps it non-negative.
                    long to = stream.Position - 1 < 0 ? 0 : stream.Position - 1;

                    ContentRangeHeaderValue headerContentRange;
                    try
                    {
                        headerContentRange = new ContentRangeHeaderValue(fromPosition, to, stream.Length);
                    }
                    catch (Exception e)
                    {
                        // Logs all inputs of the range before rethrowing, since the header
                        // constructor rejects inconsistent values.
                        _logger.Error(nameof(RestClient), nameof(ProtectedObjectSendAsync), e,
                            "Can't create ContentRangeHeaderValue. From: {From}, To: {To}, StreamLength: {Length}, CurrentChunkSize: {ChunkSize}, BytesRead: {BytesRead}",
                            fromPosition, to, stream.Length, currentChunkSize, bytesRead);

                        throw;
                    }

                    // Retries this one chunk: staging-full errors up to 720 attempts, timeouts up
                    // to RetryCount; a RangeException passes through to the outer catch.
                    var currentRetryCount = 0;
                    do
                    {
                        currentRetryCount++;
                        try
                        {
                            // A new MemoryStream per attempt, because a failed send may already
                            // have consumed the previous one.
                            using var chunkStream = new MemoryStream(buffer);
                            await _apiClient.ProtectedObjects.Transfer.PostAsync(chunkStream,
                                c =>
                                {
                                    c.Headers.Add(HeaderNames.ContentRange, headerContentRange.ToString());
                                    c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
                                    c.Headers.Add(HeaderNames.TransferGuid, transferGuid);
                                    c.Options.SetTimeout(_transferTimeout);
                                }, cancellationToken);
                            // Chunk accepted; moves on to the next chunk.
                            break;
                        }
                        catch (ServerException e) when (e.ErrorResponse.ErrorCode is (int)ErrorCode.NO_SPACE_ON_STAGING)
                        {
                            if (currentRetryCount >= NoSpaceOnStagingRetryCount)
                            {
                                throw;
                            }

                            _logger.Warning(nameof(RestClient), nameof(ProtectedObjectSendAsync),
                                "'{Message}' waiting for {Time} (#{CurrentRetryCount})",
                                e.ErrorResponse.Message, _configuration.NoSpaceOnStagingWaitTime,
                                currentRetryCount);
                            await _configuration.NoSpaceOnStagingWaitTime.DelayNotFail(cancellationToken);
                        }
                        catch (OperationCanceledException ex) when (ex.InnerException is TimeoutException)
                        {
                            // Probably timed out, but it might not. If it did time out, we'll get
                            // an OperationCanceledException with a TimeoutException inner exception.
                            // Source: https://learn.microsoft.com/en-us/dotnet/api/system.net.http.httpclient.timeout?view=net-7.0#system-net-http-httpclient-timeout
                            if (currentRetryCount >= _configuration.RetryCount)
                            {
                                throw;
                            }

                            _logger.Warning(nameof(RestClient), nameof(ProtectedObjectSendAsync),
                                "Timeout when sending data to server, waiting for {Time} (#{CurrentRetryCount})",
                                _serverTimeoutWaitTime, currentRetryCount);
                            // Waits _serverTimeoutWaitTime before resending the same buffer.
                            await _serverTimeoutWaitTime.DelayNotFail(cancellationToken);
                        }
                    } while (!cancellationToken.IsCancellationRequested);
                } while (!cancellationToken.IsCancellationRequested && stream.Position < stream.Length);

                shouldExitLoop = false;
            }
            catch (RangeException e)
            {
                // The server's range must be open-ended; a closed range cannot be turned into a
                // restart position here.
                if (e.Range.Ranges.First().To != null)
                {
                    throw new ArgumentException("This parameter shouldn't be set for sending", "Range.To");
                }

                // Rewinds to the offset the server reports, so the next pass resends everything
                // from there.
                stream.Position = e.Range.Ranges.First().From!.Value;
                shouldExitLoop = true;
            }
        } while (!cancellationToken.IsCancellationRequested && shouldExitLoop);
    }

    /// <summary>
    /// Returns a lazily read stream; ChunkedReadStream calls the lambda with the count of bytes
    /// read so far, and each call fetches the next range. With a 20 MiB file and 16 MiB chunks, the
    /// second call gets 16777216 and asks for the remaining 4194304 bytes.
    /// </summary>
    public Task<Stream> ProtectedObjectsTransferGetAsync(MetadataDTO metadata, CancellationToken cancellationToken)
    {
        // FileSize is the total length and the basis of every range computed below.
        ArgumentNullException.ThrowIfNull(metadata.FileSize, "Metadata.FileSize");

        return Task.FromResult<Stream>(new ChunkedReadStream(metadata.FileSize.Value, async overallBytesRead =>
        {
            var bytesRemain = metadata.FileSize - overallBytesRead;
            var chunkSize = bytesRemain > _chunkSize ? _chunkSize : bytesRemain;

            string? contentRange = new RangeHeaderValue(overallBytesRead, overallBytesRead + chunkSize)
                .ToString();

            var response = await _apiClient.ProtectedObjects[metadata.Guid][metadata.PovGuid].Transfer.GetAsync(c =>
            {
                c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
                c.Headers.Add(HeaderNames.Range, contentRange);
            }, cancellationToken);
            // A null body throws so the read stream never receives a null chunk.
            ArgumentNullException.ThrowIfNull(response, nameof(response));
            return response;
        }));
    }

    /// <summary>
    /// Sends all pairs in one POST; the generated client's task is returned directly, so its
    /// exceptions surface to whoever awaits it.
    /// </summary>
    public Task ProtectedObjectsTransferFinishedAsync(List<(string PoGuid, string PovGuid)> guids,
        CancellationToken cancellationToken)
    {
        var transferFinished = guids.Select(s => new TransferFinishedDTO
            {
                PoGuid = s.PoGuid,
                PovGuid = s.PovGuid
            })
            .ToList();

        return _apiClient.ProtectedObjects.TransferFinished.PostAsync(transferFinished,
            c => { c.Headers.Add(HeaderNames.TaskGuid, _taskGuid); }, cancellationToken);
    }

    /// <summary>
    /// Fetches child pages starting at 1 and stops on a null page or one shorter than PageSize.
    /// With PageSize 100 and 237 children the pages hold 100, 100 and 37; with exactly 200 a third
    /// request returns none and ends the loop.
    /// </summary>
    public async Task<List<ProtectedObjectDTO>?> ProtectedObjectGetChildren(string objectGuid,
        CancellationToken cancellationToken, FilterObjects? filterObjects = null)
    {
        var responseList = new List<ProtectedObjectDTO>();
        List<ProtectedObjectDTO>? pageResponse;
        var pageIndex = 1;

        // A local function capturing pageIndex, so every request reads the current page number.
        void ConfigureOptions(RequestConfiguration<Tallatix.Sbr.OsServer.ProtectedObjects.Item.Children.ChildrenRequestBuilder.ChildrenRequestBuilderGetQueryParameters> c)
        {
            c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
            
            if (filterObjects is not null)
            {
                c.QueryParameters.FilterObjects = filterObjects.Value;
            }
            
            c.QueryParameters.PageNumber = pageIndex;
            c.QueryParameters.PageSize = _configuration.PageSize;
        }

        do
        {
            pageResponse = await _apiClient.ProtectedObjects[objectGuid].Children.GetAsync(ConfigureOptions, cancellationToken);
            if (pageResponse is not null)
            {
                responseList.AddRange(pageResponse);
            }

            // Advanced after each request so ConfigureOptions asks for the next page.
            pageIndex++;
        } while (!cancellationToken.IsCancellationRequested
                 && pageResponse is not null
                 && pageResponse.Count == _configuration.PageSize);

        return responseList;
    }

    /// <summary>
    /// Polls the server until a response carries TheEnd true, yielding every response, empty or
    /// not. After an empty response it waits 3 seconds; once more than a minute has passed since
    /// data last arrived it logs the accumulated wait and restarts the one-minute window.
    /// </summary>
    public async IAsyncEnumerable<RestoreMetadataDTO> ProtectedObjectsMetadataGetAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var retryTimeout = TimeSpan.FromMinutes(1);
        var waitTime = TimeSpan.Zero;
        var timeSinceLastData = DateTime.Now;
        bool endReceived;

        do
        {
            var response = await _apiClient.ProtectedObjects.Metadata.GetAsync(c =>
            {
                c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
            }, cancellationToken);
            // Throws if the server returned no body, before the null-forgiving access below.
            ResponseOrException(response);
            endReceived = response!.TheEnd == true;

            // Writes an empty list into the response itself, so consumers of the yielded object
            // always see a non-null Map.
            var batches = response.Map ??= new List<BatchMetadataDTO>();

            // The filter depends only on the platform: on Windows every path loses its leading
            // slashes, elsewhere none are touched.
            foreach (var metadataDto in batches.SelectMany(item => item.List ?? Enumerable.Empty<MetadataDTO>())
                         .Where(_ => OperatingSystem.IsWindows()))
            {
                metadataDto.Path = metadataDto.Path?.TrimStart('/');
            }

            // Yields before any wait, so the consumer handles data before the next poll.
            yield return response;

            if (batches.Count == 0)
            {
                await _retryTimespan.DelayNotFail(cancellationToken);
                waitTime += _retryTimespan;
                if (DateTime.Now - timeSinceLastData <= retryTimeout)
                {
                    // In a do-while, continue jumps to the condition, so cancellation and the end
                    // flag are still checked.
                    continue;
                }

                _logger.Warning(nameof(RestClient), nameof(ProtectedObjectsMetadataGetAsync), "Server doesn't return any data for: {Time}", waitTime);
            }
            else
            {
                waitTime = TimeSpan.Zero;
            }

            // Reached after data arrives or after a warning, restarting the silence window.
            timeSinceLastData = DateTime.Now;
        } while (!cancellationToken.IsCancellationRequested && !endReceived);
    }

    /// <summary>
    /// Posts one file-metadata batch with a three-minute timeout, retrying only staging-full errors
    /// up to 720 attempts; validation failures in the reply are not caught and propagate.
    /// </summary>
    public async Task<List<ProtectedObjectFileMetadataResponse>> ProtectedObjectMetadataBatchSendAsync(
        List<FileMetadataRequest> metadataRequestList, CancellationToken cancellationToken)
    {
        var currentRetryCount = 0;
        do
        {
            currentRetryCount++;
            try
            {
                // A null list is logged and sent as an empty batch instead of failing.
                if (metadataRequestList == null)
                {
                    _logger.Error(nameof(RestClient), nameof(ProtectedObjectMetadataBatchSendAsync),
                        "Request is null");
                    metadataRequestList = new List<FileMetadataRequest>();
                }

                var response = ResponseOrException(
                    await _apiClient.ProtectedObjects.File.Metadata.PostAsync(metadataRequestList, c =>
                    {
                        c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
                        c.Options.SetTimeout(_metadataTimeout);
                    }, cancellationToken));

                // Every item needs TransferGuid and TransferNeeded, and either a PoGuid or an
                // Error; ToList runs these checks before returning.
                return response.Select(s =>
                {
                    ArgumentNullException.ThrowIfNull(s.TransferGuid);
                    ArgumentNullException.ThrowIfNull(s.TransferNeeded);

                    if (string.IsNullOrEmpty(s.PoGuid) && !s.Error.HasValue)
                        throw new InvalidOperationException("Missing PoGuid and Error is not provided");

                    return new ProtectedObjectFileMetadataResponse(s.TransferGuid, s.PoGuid, s.Error,
                        s.TransferNeeded.Value);
                }).ToList();
            }
            catch (ServerException e) when (e.ErrorResponse.ErrorCode is (int)ErrorCode.NO_SPACE_ON_STAGING)
            {
                if (currentRetryCount >= NoSpaceOnStagingRetryCount)
                {
                    throw;
                }

                _logger.Warning(nameof(RestClient), nameof(ProtectedObjectMetadataBatchSendAsync),
                    "'{Message}' waiting for {Time} (#{CurrentRetryCount})",
                    e.ErrorResponse.Message, _configuration.NoSpaceOnStagingWaitTime, currentRetryCount);
                await _configuration.NoSpaceOnStagingWaitTime.DelayNotFail(cancellationToken);
            }
        } while (!cancellationToken.IsCancellationRequested);

        // Reached only when the token is cancelled between staging retries.
        throw new InvalidOperationException("Unexpected method exit");
    }

    public async Task<ProtectedObjectDTO?> ProtectedObjectsGetAsync(string objectGuid,
        CancellationToken cancellationToken)
    {
        // Returns null when the server sends no body; no ResponseOrException check here.
        return await _apiClient.ProtectedObjects[objectGuid].GetAsync(
            config => config.Headers.Add(HeaderNames.TaskGuid, _taskGuid), cancellationToken);
    }

    #endregion

    #region Progress

    /// <summary>
    /// A null request is logged and no request is sent.
    /// </summary>
    public async Task TaskSendBackupProgressAsync(BackupTaskProgressRequest request, CancellationToken cancellationToken)
    {
        if (request == null)
        {
            _logger.Error(nameof(RestClient), nameof(TaskSendBackupProgressAsync), "Request is null");
            return;
        }

        await _apiClient.Tasks[_taskGuid].BackupProgress.PutAsync(request, cancellationToken: cancellationToken);
    }

    public async Task TaskSendRestoreProgressAsync(RestoreTaskProgressRequest request,
        CancellationToken cancellationToken)
    {
        await _apiClient.Tasks[_taskGuid].RestoreProgress.PutAsync(request, cancellationToken: cancellationToken);
    }

    #endregion

    /// <summary>
    /// The returned job GUID can be polled with AsyncJobStatusAsync.
    /// </summary>
    public async Task<AsyncJobGuidResponse?> ProtectedObjectDeleteDirectoryAsync(string protectedObjectGuid,
        CancellationToken cancellationToken)
    {
        return ResponseOrException(
            await _apiClient.ProtectedObjects[protectedObjectGuid].Async.DeleteAsync(c =>
            {
                c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
            }, cancellationToken));
    }

    /// <summary>
    /// Also used by TaskSendStateAsync to poll until the server finishes a state change.
    /// </summary>
    public async Task<Status?> AsyncJobStatusAsync(string jobId, CancellationToken cancellationToken)
    {
        return ResponseOrException(await _apiClient.AsyncJob[jobId].GetAsync(null, cancellationToken));
    }

    public async Task ProtectedObjectDeleteFileAsync(string protectedObjectGuid,
        CancellationToken cancellationToken)
    {
        await _apiClient.ProtectedObjects[protectedObjectGuid]
            .DeleteAsync(c => c.Headers.Add(HeaderNames.TaskGuid, _taskGuid), cancellationToken);
    }

    /// <summary>
    /// Identifies the agent by the path segment and sends no task header.
    /// </summary>
    public async Task AgentSendHeartBeatAsync(string agentGuid, CancellationToken cancellationToken)
    {
        await _apiClient.Agent[agentGuid].Heartbeat.PostAsync(cancellationToken: cancellationToken);
    }

    public async Task ProtectedObjectCancelSendAsync(string transferGuid, CancellationToken cancellationToken)
    {
        await _apiClient.ProtectedObjects.CancelUpload[transferGuid].PostAsync(c =>
        {
            c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the async job GUID the server creates for the prepare request.
    /// </summary>
    public async Task<AsyncJobGuidResponse?> MetadataDatabasePrepareAsync(CancellationToken cancellationToken)
    {
        return ResponseOrException(
            await _apiClient.Metadata.Prepare.PostAsync(c =>
            {
                c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
            }, cancellationToken));
    }

    /// <summary>
    /// Sends through the adapter as a primitive Stream so the body comes back as raw bytes;
    /// ResponseAsStreamAsync throws on null, so no null is returned.
    /// </summary>
    public async Task<Stream?> MetadataDatabaseDownloadAsync(CancellationToken cancellationToken)
    {
        var requestInformation = _apiClient.Metadata.Download.ToGetRequestInformation(c =>
        {
            c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
        });

        return await ResponseAsStreamAsync(requestInformation, cancellationToken);
    }

    public async Task MetadataDatabaseReleaseAsync(CancellationToken cancellationToken)
    {
        await _apiClient.Metadata.Release.PostAsync(c =>
        {
            c.Headers.Add(HeaderNames.TaskGuid, _taskGuid);
        }, cancellationToken);
    }


    /// <summary>
    /// The NotNull attributes tell nullable analysis the result is non-null after the call; a null
    /// value throws instead.
    /// </summary>
    [return: NotNull]
    private static T ResponseOrException<T>([NotNull] T value)
    {
        return value ?? throw new InvalidOperationException("Missing response from server");
    }

    private async Task<Stream> ResponseAsStreamAsync(RequestInformation requestInfo,
        CancellationToken cancellationToken)
    {
        return ResponseOrException(await _requestAdapter
            .SendPrimitiveAsync<Stream>(requestInfo, cancellationToken: cancellationToken)
            .ConfigureAwait(false))!;
    }

    /// <summary>
    /// Handlers run in list order, outermost first: Http2DelegatingHandler, Kiota's defaults, the
    /// server-exception handler, the timeout handler, then the transport handler. The HttpClient
    /// timeout is infinite so long transfers are not cut by the default 100 seconds; per-request
    /// timeouts come from request options.
    /// </summary>
    private IRequestAdapter CreateRequestAdapter(HttpMessageHandler? handler = null)
    {
        var outerHandler = handler;
        if (handler == null)
        {
            outerHandler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = CertificationHandler
            };
        }

        var handlers = KiotaClientFactory.CreateDefaultHandlers();
        handlers.Insert(0, new Http2DelegatingHandler());
        handlers.Add(new ServerExceptionsDelegatingHandler(_logger, _configuration, _osProvider, _tokenManager));
        handlers.Add(new TimeoutDelegatingHandler());

        var httpClient = new HttpClient(KiotaClientFactory.ChainHandlersCollectionAndGetFirstLink(outerHandler,
                handlers.ToArray())!)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // The auth provider shares the same HttpClient, so its requests pass through the same
        // handler chain.
        return new HttpClientRequestAdapter(
            new OsServerAuthenticationProvider(_logger, _configuration, httpClient, _osProvider, _tokenManager),
            httpClient: httpClient)
        {
            BaseUrl = _configuration.ServerAddress
        };
    }

    private ApiClient CreateClient(IRequestAdapter requestAdapter)
    {
        return new ApiClient(requestAdapter);
    }

    /// <summary>
    /// Serialised by the semaphore so concurrent handshakes cannot both see no stored certificate
    /// and store different ones. The result depends only on the stored bytes, not on policyErrors.
    /// </summary>
    private bool CertificationHandler(HttpRequestMessage request, System.Security.Cryptography.X509Certificates.X509Certificate2? certificate, System.Security.Cryptography.X509Certificates.X509Chain? chain, 
        System.Net.Security.SslPolicyErrors policyErrors)
    {
        try
        {
            _certificateSemaphore.Wait();

            byte[] receivedCertificateData = certificate?.RawData ?? Array.Empty<byte>();
            if (!_configuration.IsServerCertificateSet)
            {
                // The first certificate seen is stored and accepted; later handshakes must match
                // it byte for byte.
                _configuration.SetServerCertificate(receivedCertificateData);
                return true;
            }

            if (_configuration.ServerCertificate.SequenceEqual(receivedCertificateData))
            {
                return true;
            }

            return false;
        }
        catch (Exception e)
        {
            // UnauthorizedAccessException gets an extra prefix on its logged message; every
            // exception is rethrown after logging.
            if (e is UnauthorizedAccessException)
            {
                string message =
                    "Administrator privileges are required. " +
                    e.Message;

                _logger.Error(nameof(RestClient), nameof(CertificationHandler), e, message);
            }
            else
            {
                _logger.Error(nameof(RestClient), nameof(CertificationHandler), e, e.Message);
            }
        
            throw;
        }
        finally
        {
            // Releases the semaphore on every return and exception path.
            _certificateSemaphore.Release();
        }
    }

    /// <summary>
    /// Matches exact runtime types, so subclasses of the listed exceptions are not retried and
    /// reach the catch blocks in GetNextTaskCatchAllAsync. Retries never stop on their own, each
    /// waits _retryTimespan, and each retry is logged with its number.
    /// </summary>
    private AsyncRetryPolicy CreateNextTaskHandlePolicy()
    {
        var handledExceptions = new List<Type>
        {
            typeof(TaskCanceledException),
            typeof(HttpRequestException),
            typeof(ServerTimeoutException),
        };

        return Policy.Handle<Exception>(ex => handledExceptions.Contains(ex.GetType()))
            .WaitAndRetryForeverAsync(
                _ => _retryTimespan,
                (exception, i, _) =>
                    _logger.Warning(nameof(RestClient),
                        nameof(GetNextTaskCatchAllAsync), exception,
                        "Error while getting data #{retryNumber}", i));
    }
}
