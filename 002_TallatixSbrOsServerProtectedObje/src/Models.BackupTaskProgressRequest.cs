namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Backup progress: totals and failed deltas.
    /// </summary>
    public class BackupTaskProgressRequest : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The totalDirectories property</summary>
        public long? TotalDirectories { get; set; }
        /// <summary>The totalFiles property</summary>
        public long? TotalFiles { get; set; }
        /// <summary>The totalSize property</summary>
        public long? TotalSize { get; set; }
        /// <summary>The failedDirectoriesDelta property</summary>
        public long? FailedDirectoriesDelta { get; set; }
        /// <summary>The failedFilesDelta property</summary>
        public long? FailedFilesDelta { get; set; }
        /// <summary>
        /// Instantiates a new backupTaskProgressRequest and sets the default values.
        /// </summary>
        public BackupTaskProgressRequest() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static BackupTaskProgressRequest CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new BackupTaskProgressRequest();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "totalDirectories", n => { TotalDirectories = n.GetLongValue(); } },
                { "totalFiles", n => { TotalFiles = n.GetLongValue(); } },
                { "totalSize", n => { TotalSize = n.GetLongValue(); } },
                { "failedDirectoriesDelta", n => { FailedDirectoriesDelta = n.GetLongValue(); } },
                { "failedFilesDelta", n => { FailedFilesDelta = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteLongValue("totalDirectories", TotalDirectories);
            writer.WriteLongValue("totalFiles", TotalFiles);
            writer.WriteLongValue("totalSize", TotalSize);
            writer.WriteLongValue("failedDirectoriesDelta", FailedDirectoriesDelta);
            writer.WriteLongValue("failedFilesDelta", FailedFilesDelta);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
