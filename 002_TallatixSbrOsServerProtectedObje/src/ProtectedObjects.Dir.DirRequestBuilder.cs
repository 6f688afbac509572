namespace Tallatix.Sbr.OsServer.ProtectedObjects.Dir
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
    /// Builds and executes requests for operations under /protected-objects/dir
    /// </summary>
    public class DirRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The metadata property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Dir.Metadata.MetadataRequestBuilder Metadata { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.Dir.Metadata.MetadataRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new dirRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public DirRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/protected-objects/dir", pathParameters) {
        }
    }
}
