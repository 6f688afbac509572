namespace Tallatix.Sbr.OsServer.Tasks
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
    /// Builds and executes requests for operations under /tasks
    /// </summary>
    public class TasksRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The next property</summary>
        public global::Tallatix.Sbr.OsServer.Tasks.Next.NextRequestBuilder Next { get =>
            new global::Tallatix.Sbr.OsServer.Tasks.Next.NextRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>Gets an item from the Tallatix.Sbr.OsServer.Tasks collection</summary>
        /// <param name="position">Unique identifier of the item</param>
        public global::Tallatix.Sbr.OsServer.Tasks.Item.WithTaskGuidItemRequestBuilder this[string position] { get {
            var urlTplParams = new Dictionary<string, object>(PathParameters);
            urlTplParams.Add("taskGuid", position);
            return new global::Tallatix.Sbr.OsServer.Tasks.Item.WithTaskGuidItemRequestBuilder(urlTplParams, RequestAdapter);
        } }
        /// <summary>
        /// Instantiates a new tasksRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public TasksRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/tasks", pathParameters) {
        }
    }
}
