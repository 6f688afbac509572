namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// State of an asynchronous job.
    /// </summary>
    public class Status : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The finished property</summary>
        public bool? Finished { get; set; }
        /// <summary>The success property</summary>
        public bool? Success { get; set; }
        /// <summary>The error property</summary>
        public string? Error { get; set; }
        /// <summary>
        /// Instantiates a new status and sets the default values.
        /// </summary>
        public Status() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static Status CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new Status();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "finished", n => { Finished = n.GetBoolValue(); } },
                { "success", n => { Success = n.GetBoolValue(); } },
                { "error", n => { Error = n.GetStringValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteBoolValue("finished", Finished);
            writer.WriteBoolValue("success", Success);
            writer.WriteStringValue("error", Error);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
