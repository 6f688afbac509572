namespace Tallatix.Sbr.OsServer.Metadata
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
    /// Builds and executes requests for operations under /metadata
    /// </summary>
    public class MetadataRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The prepare property</summary>
        public global::Tallatix.Sbr.OsServer.Metadata.Prepare.PrepareRequestBuilder Prepare { get =>
            new global::Tallatix.Sbr.OsServer.Metadata.Prepare.PrepareRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The download property</summary>
        public global::Tallatix.Sbr.OsServer.Metadata.Download.DownloadRequestBuilder Download { get =>
            new global::Tallatix.Sbr.OsServer.Metadata.Download.DownloadRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The release property</summary>
        public global::Tallatix.Sbr.OsServer.Metadata.Release.ReleaseRequestBuilder Release { get =>
            new global::Tallatix.Sbr.OsServer.Metadata.Release.ReleaseRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new metadataRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public MetadataRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/metadata", pathParameters) {
        }
    }
}
