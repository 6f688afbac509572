namespace Tallatix.Sbr.OsServer.ProtectedObjects.Item.Item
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
    /// Builds and executes requests for operations under /protected-objects/{protectedObjectGuid}/{povGuid}
    /// </summary>
    public class WithPovGuidItemRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The transfer property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Item.Transfer.TransferRequestBuilder Transfer { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.Item.Transfer.TransferRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new withPovGuidItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithPovGuidItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/protected-objects/{protectedObjectGuid}/{povGuid}", pathParameters) {
        }
    }
}
