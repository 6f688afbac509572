namespace Tallatix.Sbr.OsServer.ProtectedObjects.Item.Children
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
    /// Builds and executes requests for operations under /protected-objects/{protectedObjectGuid}/children
    /// </summary>
    public class ChildrenRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>
        /// Instantiates a new childrenRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ChildrenRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/protected-objects/{protectedObjectGuid}/children{?filterObjects,pageNumber,pageSize}", pathParameters) {
        }
        /// <summary>
        /// Sends a GET request to /protected-objects/{protectedObjectGuid}/children
        /// </summary>
        /// <param name="cancellationToken">Cancellation token to use when cancelling requests</param>
        /// <param name="requestConfiguration">Configuration for the request such as headers, query parameters, and middleware options.</param>
        public async Task<List<global::Tallatix.Sbr.OsServer.Models.ProtectedObjectDTO>?> GetAsync(Action<RequestConfiguration<ChildrenRequestBuilderGetQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) {
            var requestInfo = ToGetRequestInformation(requestConfiguration);
            var collectionResult = await RequestAdapter.SendCollectionAsync<global::Tallatix.Sbr.OsServer.Models.ProtectedObjectDTO>(requestInfo, global::Tallatix.Sbr.OsServer.Models.ProtectedObjectDTO.CreateFromDiscriminatorValue, default, cancellationToken).ConfigureAwait(false);
            return collectionResult?.AsList();
        }
        /// <summary>
        /// Builds the GET request to /protected-objects/{protectedObjectGuid}/children
        /// </summary>
        /// <returns>A <see cref="RequestInformation"/></returns>
        public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<ChildrenRequestBuilderGetQueryParameters>>? requestConfiguration = default) {
            var requestInfo = new RequestInformation(Method.GET, UrlTemplate, PathParameters);
            requestInfo.Configure(requestConfiguration);
            requestInfo.Headers.TryAdd("Accept", "application/json");
            return requestInfo;
        }
        /// <summary>
        /// Query parameters of the children listing
        /// </summary>
        public class ChildrenRequestBuilderGetQueryParameters 
        {
            /// <summary>Which children to list</summary>
            [QueryParameter("filterObjects")]
            public global::Tallatix.Sbr.OsServer.Models.FilterObjects? FilterObjects { get; set; }
            /// <summary>Page to return, from 1</summary>
            [QueryParameter("pageNumber")]
            public int? PageNumber { get; set; }
            /// <summary>Number of children on a page</summary>
            [QueryParameter("pageSize")]
            public int? PageSize { get; set; }
        }
    }
}
