namespace Tallatix.Sbr.OsServer.ProtectedObjects.Item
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
    /// Builds and executes requests for operations under /protected-objects/{protectedObjectGuid}
    /// </summary>
    public class WithProtectedObjectGuidItemRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The async property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Async.AsyncRequestBuilder Async { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Async.AsyncRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The children property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Children.ChildrenRequestBuilder Children { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Children.ChildrenRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>Gets an item from the Tallatix.Sbr.OsServer.ProtectedObjects.Item collection</summary>
        /// <param name="position">Unique identifier of the item</param>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Item.WithPovGuidItemRequestBuilder this[string position] { get {
            var urlTplParams = new Dictionary<string, object>(PathParameters);
            urlTplParams.Add("povGuid", position);
            return new global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Item.WithPovGuidItemRequestBuilder(urlTplParams, RequestAdapter);
        } }
        /// <summary>
        /// Instantiates a new withProtectedObjectGuidItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithProtectedObjectGuidItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/protected-objects/{protectedObjectGuid}", pathParameters) {
        }
        /// <summary>
        /// Sends a GET request to /protected-objects/{protectedObjectGuid}
        /// </summary>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task<global::Tallatix.Sbr.OsServer.Models.ProtectedObjectDTO?> GetAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            return await RequestAdapter.SendAsync<global::Tallatix.Sbr.OsServer.Models.ProtectedObjectDTO>(requestInfo, global::Tallatix.Sbr.OsServer.Models.ProtectedObjectDTO.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Builds the GET request to /protected-objects/{protectedObjectGuid}
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
        /// <summary>
        /// Sends a DELETE request to /protected-objects/{protectedObjectGuid}
        /// </summary>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task DeleteAsync(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            var requestInfo = ToDeleteRequestInformation(requestConfiguration);
            await RequestAdapter.SendNoContentAsync(requestInfo, default, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Builds the DELETE request to /protected-objects/{protectedObjectGuid}
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        public RequestInformation ToDeleteRequestInformation(Action<RequestConfiguration<DefaultQueryParameters>>? requestConfiguration = default) {
            var requestInfo = new RequestInformation(Method.DELETE, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
    }
}
