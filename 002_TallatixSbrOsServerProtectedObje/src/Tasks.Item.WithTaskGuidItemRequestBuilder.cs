namespace Tallatix.Sbr.OsServer.Tasks.Item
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
    /// Builds and executes requests for operations under /tasks/{taskGuid}
    /// </summary>
    public class WithTaskGuidItemRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The state property</summary>
        public global::Tallatix.Sbr.OsServer.Tasks.Item.State.StateRequestBuilder State { get =>
            new global::Tallatix.Sbr.OsServer.Tasks.Item.State.StateRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The backupProgress property</summary>
        public global::Tallatix.Sbr.OsServer.Tasks.Item.BackupProgress.BackupProgressRequestBuilder BackupProgress { get =>
            new global::Tallatix.Sbr.OsServer.Tasks.Item.BackupProgress.BackupProgressRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The restoreProgress property</summary>
        public global::Tallatix.Sbr.OsServer.Tasks.Item.RestoreProgress.RestoreProgressRequestBuilder RestoreProgress { get =>
            new global::Tallatix.Sbr.OsServer.Tasks.Item.RestoreProgress.RestoreProgressRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new withTaskGuidItemRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public WithTaskGuidItemRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/tasks/{taskGuid}", pathParameters) {
        }
    }
}
