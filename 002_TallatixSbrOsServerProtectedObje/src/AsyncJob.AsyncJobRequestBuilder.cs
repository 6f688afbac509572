namespace Tallatix.Sbr.OsServer.AsyncJob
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
    /// Builds and executes requests for operations under /async-job
    /// </summary>
    public class AsyncJobRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>Gets an item from the Tallatix.Sbr.OsServer.AsyncJob collection</summary>
        /// <param name="position">Unique identifier of the item</param>
        public global::Tallatix.Sbr.OsServer.AsyncJob.Item.WithAsyncJobItemRequestBuilder this[string position] { get {
            var urlTplParams = new Dictionary<string, object>(PathParameters);
            urlTplParams.Add("asyncJobId", position);
            return new global::Tallatix.Sbr.OsServer.AsyncJob.Item.WithAsyncJobItemRequestBuilder(urlTplParams, RequestAdapter);
        } }
        /// <summary>
        /// Instantiates a new asyncJobRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AsyncJobRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/async-job", pathParameters) {
        }
    }
}
