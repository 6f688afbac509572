namespace Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace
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
    /// Builds and executes requests for operations under /protected-objects/file
    /// </summary>
    public class FileRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The metadata property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace.Metadata.MetadataRequestBuilder Metadata { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace.Metadata.MetadataRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new fileRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public FileRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/protected-objects/file", pathParameters) {
        }
    }
}
