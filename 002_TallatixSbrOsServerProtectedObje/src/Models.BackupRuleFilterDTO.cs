namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// A filter of a backup rule range.
    /// </summary>
    public class BackupRuleFilterDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The type property</summary>
        public BackupRuleFilterType? Type { get; set; }
        /// <summary>The conditions property</summary>
        public List<BackupRuleFilterConditionDTO>? Conditions { get; set; }
        /// <summary>
        /// Instantiates a new backupRuleFilterDTO and sets the default values.
        /// </summary>
        public BackupRuleFilterDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static BackupRuleFilterDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new BackupRuleFilterDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "type", n => { Type = n.GetEnumValue<BackupRuleFilterType>(); } },
                { "conditions", n => { Conditions = n.GetCollectionOfObjectValues<BackupRuleFilterConditionDTO>(BackupRuleFilterConditionDTO.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteEnumValue<BackupRuleFilterType>("type", Type);
            writer.WriteCollectionOfObjectValues<BackupRuleFilterConditionDTO>("conditions", Conditions);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
