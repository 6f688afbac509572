/*
 * Checks the generated ApiClient against the JSON the server expects, and the agent's message
 * handlers that turn error answers into exceptions. FakeServer is an HttpMessageHandler that
 * records the last request and its body, then returns an answer the test supplies. Client places
 * FakeServer under a Kiota request adapter, so the real serialization and deserialization run.
 * Chain puts a single agent handler in front of FakeServer, so each handler is tried on its own
 * through an HttpMessageInvoker.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Extensions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;
using Tallatix.Sbr.OsServer;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The server API client (part 002) against the wire contract, and the agent's handlers that turn
/// error answers into exceptions.
/// </summary>
public class ServerClientTests
{
    private sealed class FakeServer(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Only the last request is kept; each test sends one through each FakeServer.
        /// </summary>
        public HttpRequestMessage? Request { get; private set; }
        public string? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The body is read as a string here, so the test can parse the serialized JSON after
            // the call.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            // Like a real transport, a cancelled request stops waiting for its answer.
            return await answer(request).WaitAsync(cancellationToken);
        }
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static (ApiClient Client, FakeServer Server) Client(string answer)
    {
        // Every request to this FakeServer gets the same JSON answer with status 200.
        var server = new FakeServer(_ => Task.FromResult(Json(answer)));
        var adapter = new HttpClientRequestAdapter(new AnonymousAuthenticationProvider(), httpClient: new HttpClient(server))
            { BaseUrl = "https://server:15900" };
        return (new ApiClient(adapter), server);
    }

    [Fact]
    public async Task FileMetadata_WritesContractNames_AndReadsAnswers()
    {
        // The second answer item carries an error code and no poGuid.
        var (client, server) = Client("""[{"transferGuid":"x","poGuid":"p","transferNeeded":false},{"transferGuid":"y","error":"ParentNotFound","transferNeeded":false}]""");

        var answer = await client.ProtectedObjects.File.Metadata.PostAsync([new FileMetadataRequest
        {
            TransferGuid = "x", Name = "a.txt", Type = ObjectType.File, ParentGuid = "p0", ModificationTime = 1700000000000,
            Size = 6, Metadata = "{\"Type\":\"Linux\"}", Checksum = "abc"
        }]);

        Assert.Equal(HttpMethod.Post, server.Request!.Method);
        Assert.Equal("/protected-objects/file/metadata", server.Request.RequestUri!.AbsolutePath);
        var sent = JsonNode.Parse(server.Body!)!.AsArray().Single()!.AsObject();
        // All eight properties are set, and they must serialize under these camel-case names in
        // this exact order.
        Assert.Equal(["transferGuid", "name", "type", "parentGuid", "modificationTime", "size", "metadata", "checksum"], sent.Select(p => p.Key));
        // The File enum value goes out as "FILE", and the size goes out as a JSON number.
        Assert.Equal(("FILE", 6L), ((string?)sent["type"], (long?)sent["size"]));
        Assert.Equal((MetadataError.ParentNotFound, false), (answer![1].Error, answer[1].TransferNeeded));
    }

    private static HttpMessageInvoker Chain(DelegatingHandler handler, Func<HttpRequestMessage, Task<HttpResponseMessage>> answer)
    {
        // The inner handler must be set before the invoker sends, or the delegating handler has
        // nothing to pass to.
        handler.InnerHandler = new FakeServer(answer);
        return new HttpMessageInvoker(handler);
    }

    private static ServerExceptionsDelegatingHandler ErrorsHandler() =>
        new(new AppLogger(), ConfigurationProvider.Load(), null!, null!);

    [Fact]
    public async Task ErrorBody_BecomesServerException_WithCodeAndMessage()
    {
        // A 507 answer with a JSON body carrying an error code and a message.
        using var invoker = Chain(ErrorsHandler(), _ => Task.FromResult(Json("""{"errorCode":3012,"message":"No space"}""", HttpStatusCode.InsufficientStorage)));

        var exception = await Assert.ThrowsAsync<ServerException>(() =>
            invoker.SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://server/x"), CancellationToken.None));
        Assert.Equal((3012, "No space"), (exception.ErrorResponse.ErrorCode, exception.ErrorResponse.Message));
    }

    [Fact]
    public async Task RangeNotSatisfiable_BecomesRangeException_AndTimeoutsServerTimeoutException()
    {
        var range = new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable);
        // The answer's Range header is open-ended, so the exception's range must read From 1024
        // with no To.
        range.Headers.TryAddWithoutValidation("Range", "bytes=1024-");
        using var resume = Chain(ErrorsHandler(), _ => Task.FromResult(range));
        // A bare 504 with no body must become a ServerTimeoutException.
        using var gatewayTimeout = Chain(ErrorsHandler(), _ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.GatewayTimeout)));

        var exception = await Assert.ThrowsAsync<RangeException>(() => resume.SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://server/x"), CancellationToken.None));
        Assert.Equal((1024L, (long?)null), (exception.Range.Ranges.Single().From, exception.Range.Ranges.Single().To));
        await Assert.ThrowsAsync<ServerTimeoutException>(() => gatewayTimeout.SendAsync(new HttpRequestMessage(HttpMethod.Get, "https://server/x"), CancellationToken.None));
    }

    [Fact]
    public async Task RequestTimeout_SurfacesAsCanceledWithInnerTimeout_AndOnlyWhenSet()
    {
        // The answer takes 300 ms, well over the 50 ms timeout set on the first request.
        using var invoker = Chain(new TimeoutDelegatingHandler(), async request =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        });
        var timed = new HttpRequestMessage(HttpMethod.Post, "https://server/x");
        var options = new List<Microsoft.Kiota.Abstractions.IRequestOption>();
        options.SetTimeout(TimeSpan.FromMilliseconds(50));
        // The timeout option is built by the SetTimeout extension, then stored in the request
        // options under the option type's full name.
        timed.Options.Set(new HttpRequestOptionsKey<Microsoft.Kiota.Abstractions.IRequestOption>(typeof(TimeoutRequestOption).FullName!), options[0]);

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        var exception = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => invoker.SendAsync(timed, CancellationToken.None));
        // An inner TimeoutException separates a timeout from a cancellation by the caller, whose
        // token here is never cancelled.
        Assert.IsType<TimeoutException>(exception.InnerException);
        // Without the option, no timeout applies, and the full 300 ms answer arrives.
        var untimed = await invoker.SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://server/x"), CancellationToken.None);
        Assert.Equal(HttpStatusCode.NoContent, untimed.StatusCode);
    }
}
