namespace Tallatix.Sbr.OsServer.Agent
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
    /// Builds and executes requests for operations under /agent
    /// </summary>
    public class AgentRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>Gets an item from the Tallatix.Sbr.OsServer.Agent collection</summary>
        /// <param name="position">Unique identifier of the item</param>
        public global::Tallatix.Sbr.OsServer.Agent.Item.WithAgentGuidItemRequestBuilder this[string position] { get {
            var urlTplParams = new Dictionary<string, object>(PathParameters);
            urlTplParams.Add("agentGuid", position);
            return new global::Tallatix.Sbr.OsServer.Agent.Item.WithAgentGuidItemRequestBuilder(urlTplParams, RequestAdapter);
        } }
        /// <summary>
        /// Instantiates a new agentRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AgentRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/agent", pathParameters) {
        }
    }
}
