namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Answer for one file sent with its metadata.
    /// </summary>
    public class FileMetadataResponse : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The transferGuid property</summary>
        public string? TransferGuid { get; set; }
        /// <summary>The poGuid property</summary>
        public string? PoGuid { get; set; }
        /// <summary>The error property</summary>
        public MetadataError? Error { get; set; }
        /// <summary>The transferNeeded property</summary>
        public bool? TransferNeeded { get; set; }
        /// <summary>
        /// Instantiates a new fileMetadataResponse and sets the default values.
        /// </summary>
        public FileMetadataResponse() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static FileMetadataResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new FileMetadataResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "transferGuid", n => { TransferGuid = n.GetStringValue(); } },
                { "poGuid", n => { PoGuid = n.GetStringValue(); } },
                { "error", n => { Error = n.GetEnumValue<MetadataError>(); } },
                { "transferNeeded", n => { TransferNeeded = n.GetBoolValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteStringValue("transferGuid", TransferGuid);
            writer.WriteStringValue("poGuid", PoGuid);
            writer.WriteEnumValue<MetadataError>("error", Error);
            writer.WriteBoolValue("transferNeeded", TransferNeeded);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
