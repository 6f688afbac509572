namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// A task handed to the agent.
    /// </summary>
    public class NextTaskResponse : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The guid property</summary>
        public string? Guid { get; set; }
        /// <summary>The type property</summary>
        public TaskType? Type { get; set; }
        /// <summary>The rootGuid property</summary>
        public string? RootGuid { get; set; }
        /// <summary>The backupPolicy property</summary>
        public NextTaskResponseBackupPolicyDTO? BackupPolicy { get; set; }
        /// <summary>The taskOptions property</summary>
        public NextTaskResponseTaskOptionsDTO? TaskOptions { get; set; }
        /// <summary>The agentDbTimestamp property</summary>
        public long? AgentDbTimestamp { get; set; }
        /// <summary>
        /// Instantiates a new nextTaskResponse and sets the default values.
        /// </summary>
        public NextTaskResponse() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static NextTaskResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new NextTaskResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "guid", n => { Guid = n.GetStringValue(); } },
                { "type", n => { Type = n.GetEnumValue<TaskType>(); } },
                { "rootGuid", n => { RootGuid = n.GetStringValue(); } },
                { "backupPolicy", n => { BackupPolicy = n.GetObjectValue<NextTaskResponseBackupPolicyDTO>(NextTaskResponseBackupPolicyDTO.CreateFromDiscriminatorValue); } },
                { "taskOptions", n => { TaskOptions = n.GetObjectValue<NextTaskResponseTaskOptionsDTO>(NextTaskResponseTaskOptionsDTO.CreateFromDiscriminatorValue); } },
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
            writer.WriteStringValue("guid", Guid);
            writer.WriteEnumValue<TaskType>("type", Type);
            writer.WriteStringValue("rootGuid", RootGuid);
            writer.WriteObjectValue<NextTaskResponseBackupPolicyDTO>("backupPolicy", BackupPolicy);
            writer.WriteObjectValue<NextTaskResponseTaskOptionsDTO>("taskOptions", TaskOptions);
            writer.WriteLongValue("agentDbTimestamp", AgentDbTimestamp);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
