namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Restore progress: deltas since the last report.
    /// </summary>
    public class RestoreTaskProgressRequest : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The failedDirectoriesDelta property</summary>
        public long? FailedDirectoriesDelta { get; set; }
        /// <summary>The failedFilesDelta property</summary>
        public long? FailedFilesDelta { get; set; }
        /// <summary>The successfulDirectoriesDelta property</summary>
        public long? SuccessfulDirectoriesDelta { get; set; }
        /// <summary>The successfulFilesDelta property</summary>
        public long? SuccessfulFilesDelta { get; set; }
        /// <summary>The successfulSizeDelta property</summary>
        public long? SuccessfulSizeDelta { get; set; }
        /// <summary>
        /// Instantiates a new restoreTaskProgressRequest and sets the default values.
        /// </summary>
        public RestoreTaskProgressRequest() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static RestoreTaskProgressRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new RestoreTaskProgressRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "failedDirectoriesDelta", n => { FailedDirectoriesDelta = n.GetLongValue(); } },
                { "failedFilesDelta", n => { FailedFilesDelta = n.GetLongValue(); } },
                { "successfulDirectoriesDelta", n => { SuccessfulDirectoriesDelta = n.GetLongValue(); } },
                { "successfulFilesDelta", n => { SuccessfulFilesDelta = n.GetLongValue(); } },
                { "successfulSizeDelta", n => { SuccessfulSizeDelta = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteLongValue("failedDirectoriesDelta", FailedDirectoriesDelta);
            writer.WriteLongValue("failedFilesDelta", FailedFilesDelta);
            writer.WriteLongValue("successfulDirectoriesDelta", SuccessfulDirectoriesDelta);
            writer.WriteLongValue("successfulFilesDelta", SuccessfulFilesDelta);
            writer.WriteLongValue("successfulSizeDelta", SuccessfulSizeDelta);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
