namespace Tallatix.Sbr.OsServer
{
    using Microsoft.Kiota.Abstractions;
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Serialization.Json;
    using System.Collections.Generic;
    /// <summary>
    /// The main entry point of the SDK, exposes the configuration and the fluent API.
    /// </summary>
    public class ApiClient : BaseRequestBuilder 
    {
        /// <summary>The auth property</summary>
        public global::Tallatix.Sbr.OsServer.Auth.AuthRequestBuilder Auth { get =>
            new global::Tallatix.Sbr.OsServer.Auth.AuthRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The tasks property</summary>
        public global::Tallatix.Sbr.OsServer.Tasks.TasksRequestBuilder Tasks { get =>
            new global::Tallatix.Sbr.OsServer.Tasks.TasksRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The protectedObjects property</summary>
        public global::Tallatix.Sbr.OsServer.ProtectedObjects.ProtectedObjectsRequestBuilder ProtectedObjects { get =>
            new global::Tallatix.Sbr.OsServer.ProtectedObjects.ProtectedObjectsRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The asyncJob property</summary>
        public global::Tallatix.Sbr.OsServer.AsyncJob.AsyncJobRequestBuilder AsyncJob { get =>
            new global::Tallatix.Sbr.OsServer.AsyncJob.AsyncJobRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The agent property</summary>
        public global::Tallatix.Sbr.OsServer.Agent.AgentRequestBuilder Agent { get =>
            new global::Tallatix.Sbr.OsServer.Agent.AgentRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The metadata property</summary>
        public global::Tallatix.Sbr.OsServer.Metadata.MetadataRequestBuilder Metadata { get =>
            new global::Tallatix.Sbr.OsServer.Metadata.MetadataRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new ApiClient and sets the default values.
        /// </summary>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public ApiClient(IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}", new Dictionary<string, object>()) {
            ApiClientBuilder.RegisterDefaultSerializer<JsonSerializationWriterFactory>();
            ApiClientBuilder.RegisterDefaultDeserializer<JsonParseNodeFactory>();
        }
    }
}
