namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Registers an existing agent again under its GUID.
    /// </summary>
    public class ReRegisterRequest : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The agentGuid property</summary>
        public string? AgentGuid { get; set; }
        /// <summary>The login property</summary>
        public string? Login { get; set; }
        /// <summary>The password property</summary>
        public string? Password { get; set; }
        /// <summary>The name property</summary>
        public string? Name { get; set; }
        /// <summary>The osType property</summary>
        public OSType? OsType { get; set; }
        /// <summary>The osVariant property</summary>
        public OSVariant? OsVariant { get; set; }
        /// <summary>
        /// Instantiates a new reRegisterRequest and sets the default values.
        /// </summary>
        public ReRegisterRequest() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static ReRegisterRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new ReRegisterRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "agentGuid", n => { AgentGuid = n.GetStringValue(); } },
                { "login", n => { Login = n.GetStringValue(); } },
                { "password", n => { Password = n.GetStringValue(); } },
                { "name", n => { Name = n.GetStringValue(); } },
                { "osType", n => { OsType = n.GetEnumValue<OSType>(); } },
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
            writer.WriteStringValue("login", Login);
            writer.WriteStringValue("password", Password);
            writer.WriteStringValue("name", Name);
            writer.WriteEnumValue<OSType>("osType", OsType);
            writer.WriteEnumValue<OSVariant>("osVariant", OsVariant);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
