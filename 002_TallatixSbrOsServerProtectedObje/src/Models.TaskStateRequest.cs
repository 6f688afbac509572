namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// State of a task reported by the agent.
    /// </summary>
    public class TaskStateRequest : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The type property</summary>
        public TaskStateType? Type { get; set; }
        /// <summary>The errorCodes property</summary>
        public List<TaskStateErrorCodeDTO>? ErrorCodes { get; set; }
        /// <summary>The agentDbTimestamp property</summary>
        public long? AgentDbTimestamp { get; set; }
        /// <summary>
        /// Instantiates a new taskStateRequest and sets the default values.
        /// </summary>
        public TaskStateRequest() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static TaskStateRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new TaskStateRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "type", n => { Type = n.GetEnumValue<TaskStateType>(); } },
                { "errorCodes", n => { ErrorCodes = n.GetCollectionOfObjectValues<TaskStateErrorCodeDTO>(TaskStateErrorCodeDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                { "agentDbTimestamp", n => { AgentDbTimestamp = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteEnumValue<TaskStateType>("type", Type);
            writer.WriteCollectionOfObjectValues<TaskStateErrorCodeDTO>("errorCodes", ErrorCodes);
            writer.WriteLongValue("agentDbTimestamp", AgentDbTimestamp);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
