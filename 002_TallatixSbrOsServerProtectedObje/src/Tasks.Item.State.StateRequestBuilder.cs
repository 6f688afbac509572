namespace Tallatix.Sbr.OsServer.Tasks.Item.State
{
    using Microsoft.Kiota.Abstractions;
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    /// <summary>
    /// Builds and executes requests for operations under /tasks/{taskGuid}/state
    /// </summary>
    public class StateRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>
        /// Instantiates a new stateRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public StateRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/tasks/{taskGuid}/state", pathParameters) {
        }
        /// <summary>
        /// Sends a PUT request to /tasks/{taskGuid}/state
        /// </summary>
        /// <param name="body">The request body</param>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task<global::Tallatix.Sbr.OsServer.Models.AsyncJobGuidResponse?> PutAsync(global::Tallatix.Sbr.OsServer.Models.TaskStateRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            _ = body ?? throw new ArgumentNullException(nameof(body));
            var requestInfo = ToPutRequestInformation(body, requestConfiguration);
            return await RequestAdapter.SendAsync<global::Tallatix.Sbr.OsServer.Models.AsyncJobGuidResponse>(requestInfo, global::Tallatix.Sbr.OsServer.Models.AsyncJobGuidResponse.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Builds the PUT request to /tasks/{taskGuid}/state
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        public RequestInformation ToPutRequestInformation(global::Tallatix.Sbr.OsServer.Models.TaskStateRequest body, Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            _ = body ?? throw new ArgumentNullException(nameof(body));
            var requestInfo = new RequestInformation(Method.PUT, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
            return requestInfo;
        }
    }
}
