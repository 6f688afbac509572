namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// A batch of restore metadata.
    /// </summary>
    public class BatchMetadataDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The key property</summary>
        public string? Key { get; set; }
        /// <summary>The lastBatch property</summary>
        public bool? LastBatch { get; set; }
        /// <summary>The list property</summary>
        public List<MetadataDTO>? List { get; set; }
        /// <summary>
        /// Instantiates a new batchMetadataDTO and sets the default values.
        /// </summary>
        public BatchMetadataDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static BatchMetadataDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new BatchMetadataDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "key", n => { Key = n.GetStringValue(); } },
                { "lastBatch", n => { LastBatch = n.GetBoolValue(); } },
                { "list", n => { List = n.GetCollectionOfObjectValues<MetadataDTO>(MetadataDTO.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("key", Key);
            writer.WriteBoolValue("lastBatch", LastBatch);
            writer.WriteCollectionOfObjectValues<MetadataDTO>("list", List);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
