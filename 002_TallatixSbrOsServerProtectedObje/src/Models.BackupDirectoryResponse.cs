namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Answer for one directory sent with its metadata.
    /// </summary>
    public class BackupDirectoryResponse : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The name property</summary>
        public string? Name { get; set; }
        /// <summary>The parentGuid property</summary>
        public string? ParentGuid { get; set; }
        /// <summary>The poGuid property</summary>
        public string? PoGuid { get; set; }
        /// <summary>The error property</summary>
        public MetadataError? Error { get; set; }
        /// <summary>
        /// Instantiates a new backupDirectoryResponse and sets the default values.
        /// </summary>
        public BackupDirectoryResponse() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static BackupDirectoryResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new BackupDirectoryResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "name", n => { Name = n.GetStringValue(); } },
                { "parentGuid", n => { ParentGuid = n.GetStringValue(); } },
                { "poGuid", n => { PoGuid = n.GetStringValue(); } },
                { "error", n => { Error = n.GetEnumValue<MetadataError>(); } },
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
            writer.WriteStringValue("parentGuid", ParentGuid);
            writer.WriteStringValue("poGuid", PoGuid);
            writer.WriteEnumValue<MetadataError>("error", Error);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
