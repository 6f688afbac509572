namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// One page of the metadata of a restore.
    /// </summary>
    public class RestoreMetadataDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The theEnd property</summary>
        public bool? TheEnd { get; set; }
        /// <summary>The map property</summary>
        public List<BatchMetadataDTO>? Map { get; set; }
        /// <summary>The directoriesCount property</summary>
        public long? DirectoriesCount { get; set; }
        /// <summary>The filesCount property</summary>
        public long? FilesCount { get; set; }
        /// <summary>
        /// Instantiates a new restoreMetadataDTO and sets the default values.
        /// </summary>
        public RestoreMetadataDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static RestoreMetadataDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new RestoreMetadataDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "theEnd", n => { TheEnd = n.GetBoolValue(); } },
                { "map", n => { Map = n.GetCollectionOfObjectValues<BatchMetadataDTO>(BatchMetadataDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                { "directoriesCount", n => { DirectoriesCount = n.GetLongValue(); } },
                { "filesCount", n => { FilesCount = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteBoolValue("theEnd", TheEnd);
            writer.WriteCollectionOfObjectValues<BatchMetadataDTO>("map", Map);
            writer.WriteLongValue("directoriesCount", DirectoriesCount);
            writer.WriteLongValue("filesCount", FilesCount);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
