namespace Tallatix.Sbr.OsServer.Agent.Item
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
    /// Builds and executes requests for operations under /agent/{agentGuid}
    /// </summary>
    public class WithAgentGuidItemRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The heartbeat property</summary>
        public global::Tallatix.Sbr.OsServer.Agent.Item.Heartbeat.HeartbeatRequestBuilder Heartbeat { get =>
            new global::Tallatix.Sbr.OsServer.Agent.Item.Heartbeat.HeartbeatRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new withAgentGuidItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithAgentGuidItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent/{agentGuid}", pathParameters) {
        }
    }
}
