namespace Tallatix.Sbr.OsServer.ProtectedObjects.CancelUpload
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
    /// Builds and executes requests for operations under /protected-objects/cancel-upload
    /// </summary>
    public class CancelUploadRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>Gets an item from the Tallatix.Sbr.OsServer.ProtectedObjects.CancelUpload collection</summary>
        /// <param name="position">Unique identifier of the item</param>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.CancelUpload.Item.WithTransferGuidItemRequestBuilder this[string position] { get {
            var urlTplParams = new Dictionary<string, object>(PathParameters);
            urlTplParams.Add("transferGuid", position);
            return new global::Tallatix.Sbr.OsServer.ProtectedObjects.CancelUpload.Item.WithTransferGuidItemRequestBuilder(urlTplParams, RequestAdapter);
        } }
        /// <summary>
        /// Instantiates a new cancelUploadRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public CancelUploadRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/protected-objects/cancel-upload", pathParameters) {
        }
    }
}
