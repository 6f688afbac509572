namespace Tallatix.Sbr.OsServer.ProtectedObjects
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
    /// Builds and executes requests for operations under /protected-objects
    /// </summary>
    public class ProtectedObjectsRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The dir property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Dir.DirRequestBuilder Dir { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.Dir.DirRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The file property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace.FileRequestBuilder File { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace.FileRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The transfer property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Transfer.TransferRequestBuilder Transfer { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.Transfer.TransferRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The transferFinished property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.TransferFinished.TransferFinishedRequestBuilder TransferFinished { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.TransferFinished.TransferFinishedRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The metadata property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Metadata.MetadataRequestBuilder Metadata { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.Metadata.MetadataRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The cancelUpload property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.CancelUpload.CancelUploadRequestBuilder CancelUpload { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.CancelUpload.CancelUploadRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>Gets an item from the Tallatix.Sbr.OsServer.ProtectedObjects collection</summary>
        /// <param name="position">Unique identifier of the item</param>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.WithProtectedObjectGuidItemRequestBuilder this[string position] { get {
            var urlTplParams = new Dictionary<string, object>(PathParameters);
            urlTplParams.Add("protectedObjectGuid", position);
            return new global::Tallatix.Sbr.OsServer.ProtectedObjects.Item.WithProtectedObjectGuidItemRequestBuilder(urlTplParams, RequestAdapter);
        } }
        /// <summary>
        /// Instantiates a new protectedObjectsRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ProtectedObjectsRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/protected-objects", pathParameters) {
        }
    }
}
