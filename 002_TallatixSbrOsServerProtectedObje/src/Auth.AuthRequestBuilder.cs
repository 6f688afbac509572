namespace Tallatix.Sbr.OsServer.Auth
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
    /// Builds and executes requests for operations under /auth
    /// </summary>
    public class AuthRequestBuilder : BaseRequestBuilder 
    {
        /// <summary>The register property</summary>
        public global::Tallatix.Sbr.OsServer.Auth.Register.RegisterRequestBuilder Register { get =>
            new global::Tallatix.Sbr.OsServer.Auth.Register.RegisterRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>The reRegister property</summary>
        public global::Tallatix.Sbr.OsServer.Auth.ReRegister.ReRegisterRequestBuilder ReRegister { get =>
            new global::Tallatix.Sbr.OsServer.Auth.ReRegister.ReRegisterRequestBuilder(PathParameters, RequestAdapter);
        }
        /// <summary>
        /// Instantiates a new authRequestBuilder and sets the default values.
        /// </summary>
        /// <param name="pathParameters">Path parameters for the request</param>
        /// <param name="requestAdapter">The request adapter to use to execute the requests.</param>
        public AuthRequestBuilder(Dictionary<string, object> pathParameters, IRequestAdapter requestAdapter) : base(requestAdapter, "{+baseurl}/auth", pathParameters) {
        }
    }
}
