namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// One rule of a backup policy.
    /// </summary>
    public class BackupRuleDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The includes property</summary>
        public List<BackupRuleRangeDTO>? Includes { get; set; }
        /// <summary>The excludes property</summary>
        public List<BackupRuleRangeDTO>? Excludes { get; set; }
        /// <summary>The ruleModifiedAt property</summary>
        public long? RuleModifiedAt { get; set; }
        /// <summary>
        /// Instantiates a new backupRuleDTO and sets the default values.
        /// </summary>
        public BackupRuleDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static BackupRuleDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new BackupRuleDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "includes", n => { Includes = n.GetCollectionOfObjectValues<BackupRuleRangeDTO>(BackupRuleRangeDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                { "excludes", n => { Excludes = n.GetCollectionOfObjectValues<BackupRuleRangeDTO>(BackupRuleRangeDTO.CreateFromDiscriminatorValue)?.AsList(); } },
                { "ruleModifiedAt", n => { RuleModifiedAt = n.GetLongValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteCollectionOfObjectValues<BackupRuleRangeDTO>("includes", Includes);
            writer.WriteCollectionOfObjectValues<BackupRuleRangeDTO>("excludes", Excludes);
            writer.WriteLongValue("ruleModifiedAt", RuleModifiedAt);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
