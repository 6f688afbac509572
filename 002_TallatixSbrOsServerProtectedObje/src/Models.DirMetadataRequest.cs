namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Metadata of a directory to back up.
    /// </summary>
    public class DirMetadataRequest : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The name property</summary>
        public string? Name { get; set; }
        /// <summary>The type property</summary>
        public ObjectType? Type { get; set; }
        /// <summary>The parentGuid property</summary>
        public string? ParentGuid { get; set; }
        /// <summary>The metadata property</summary>
        public string? Metadata { get; set; }
        /// <summary>The modificationTime property</summary>
        public long? ModificationTime { get; set; }
        /// <summary>
        /// Instantiates a new dirMetadataRequest and sets the default values.
        /// </summary>
        public DirMetadataRequest() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static DirMetadataRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new DirMetadataRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "name", n => { Name = n.GetStringValue(); } },
                { "type", n => { Type = n.GetEnumValue<ObjectType>(); } },
                { "parentGuid", n => { ParentGuid = n.GetStringValue(); } },
                { "metadata", n => { Metadata = n.GetStringValue(); } },
                { "modificationTime", n => { ModificationTime = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("name", Name);
            writer.WriteEnumValue<ObjectType>("type", Type);
            writer.WriteStringValue("parentGuid", ParentGuid);
            writer.WriteStringValue("metadata", Metadata);
            writer.WriteLongValue("modificationTime", ModificationTime);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
