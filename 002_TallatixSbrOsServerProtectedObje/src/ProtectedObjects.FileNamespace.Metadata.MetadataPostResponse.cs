namespace Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace.Metadata
{
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Carries no declared properties, so every field in the response body lands in AdditionalData
    /// and is written back from there.
    /// </summary>
    public class MetadataPostResponse : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Instantiates a new metadataPostResponse and sets the default values.
        /// </summary>
        public MetadataPostResponse() {
            // Starts empty rather than null so the parser can add unknown keys and Serialize can
            // write without a null check.
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static MetadataPostResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            // No discriminator is read: the node is only checked for null and the same concrete
            // type is always returned.
            return new MetadataPostResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            // Empty map: with no known fields, every incoming key is treated as additional data.
            return new Dictionary<string, Action<IParseNode>> {
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            // Only additional data is written, so an empty dictionary produces an object with no
            // fields.
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
