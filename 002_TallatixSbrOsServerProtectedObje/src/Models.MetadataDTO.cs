namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Metadata of one object to restore.
    /// </summary>
    public class MetadataDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The guid property</summary>
        public string? Guid { get; set; }
        /// <summary>The povGuid property</summary>
        public string? PovGuid { get; set; }
        /// <summary>The path property</summary>
        public string? Path { get; set; }
        /// <summary>The name property</summary>
        public string? Name { get; set; }
        /// <summary>The type property</summary>
        public ObjectType? Type { get; set; }
        /// <summary>The metadata property</summary>
        public string? Metadata { get; set; }
        /// <summary>The fileSize property</summary>
        public long? FileSize { get; set; }
        /// <summary>The includeInRestoreParentGuid property</summary>
        public string? IncludeInRestoreParentGuid { get; set; }
        /// <summary>
        /// Instantiates a new metadataDTO and sets the default values.
        /// </summary>
        public MetadataDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static MetadataDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new MetadataDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "guid", n => { Guid = n.GetStringValue(); } },
                { "povGuid", n => { PovGuid = n.GetStringValue(); } },
                { "path", n => { Path = n.GetStringValue(); } },
                { "name", n => { Name = n.GetStringValue(); } },
                { "type", n => { Type = n.GetEnumValue<ObjectType>(); } },
                { "metadata", n => { Metadata = n.GetStringValue(); } },
                { "fileSize", n => { FileSize = n.GetLongValue(); } },
                { "includeInRestoreParentGuid", n => { IncludeInRestoreParentGuid = n.GetStringValue(); } },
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
            writer.WriteStringValue("povGuid", PovGuid);
            writer.WriteStringValue("path", Path);
            writer.WriteStringValue("name", Name);
            writer.WriteEnumValue<ObjectType>("type", Type);
            writer.WriteStringValue("metadata", Metadata);
            writer.WriteLongValue("fileSize", FileSize);
            writer.WriteStringValue("includeInRestoreParentGuid", IncludeInRestoreParentGuid);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
