namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Backup policy of a backup task.
    /// </summary>
    public class NextTaskResponseBackupPolicyDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The rules property</summary>
        public List<BackupRuleDTO>? Rules { get; set; }
        /// <summary>The vssFallbackOption property</summary>
        public VssFallbackOption? VssFallbackOption { get; set; }
        /// <summary>The checksumComparison property</summary>
        public bool? ChecksumComparison { get; set; }
        /// <summary>
        /// Instantiates a new nextTaskResponseBackupPolicyDTO and sets the default values.
        /// </summary>
        public NextTaskResponseBackupPolicyDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static NextTaskResponseBackupPolicyDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new NextTaskResponseBackupPolicyDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "rules", n => { Rules = n.GetCollectionOfObjectValues<BackupRuleDTO>(BackupRuleDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                { "vssFallbackOption", n => { VssFallbackOption = n.GetEnumValue<VssFallbackOption>(); } },
                { "checksumComparison", n => { ChecksumComparison = n.GetBoolValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteCollectionOfObjectValues<BackupRuleDTO>("rules", Rules);
            writer.WriteEnumValue<VssFallbackOption>("vssFallbackOption", VssFallbackOption);
            writer.WriteBoolValue("checksumComparison", ChecksumComparison);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
