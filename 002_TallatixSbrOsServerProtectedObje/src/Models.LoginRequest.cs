namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Credentials the agent exchanges for an access token.
    /// </summary>
    public class LoginRequest : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The agentGuid property</summary>
        public string? AgentGuid { get; set; }
        /// <summary>The agentSecret property</summary>
        public string? AgentSecret { get; set; }
        /// <summary>The osVersion property</summary>
        public string? OsVersion { get; set; }
        /// <summary>The agentVersion property</summary>
        public string? AgentVersion { get; set; }
        /// <summary>The osVariant property</summary>
        public OSVariant? OsVariant { get; set; }
        /// <summary>
        /// Instantiates a new loginRequest and sets the default values.
        /// </summary>
        public LoginRequest() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static LoginRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new LoginRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "agentGuid", n => { AgentGuid = n.GetStringValue(); } },
                { "agentSecret", n => { AgentSecret = n.GetStringValue(); } },
                { "osVersion", n => { OsVersion = n.GetStringValue(); } },
                { "agentVersion", n => { AgentVersion = n.GetStringValue(); } },
                { "osVariant", n => { OsVariant = n.GetEnumValue<OSVariant>(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("agentGuid", AgentGuid);
            writer.WriteStringValue("agentSecret", AgentSecret);
            writer.WriteStringValue("osVersion", OsVersion);
            writer.WriteStringValue("agentVersion", AgentVersion);
            writer.WriteEnumValue<OSVariant>("osVariant", OsVariant);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
