namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// An include or exclude range of a backup rule.
    /// </summary>
    public class BackupRuleRangeDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The type property</summary>
        public BackupRuleRangeType? Type { get; set; }
        /// <summary>The directory property</summary>
        public string? Directory { get; set; }
        /// <summary>The includeMountedFileSystems property</summary>
        public bool? IncludeMountedFileSystems { get; set; }
        /// <summary>The filters property</summary>
        public List<BackupRuleFilterDTO>? Filters { get; set; }
        /// <summary>
        /// Instantiates a new backupRuleRangeDTO and sets the default values.
        /// </summary>
        public BackupRuleRangeDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static BackupRuleRangeDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new BackupRuleRangeDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "type", n => { Type = n.GetEnumValue<BackupRuleRangeType>(); } },
                { "directory", n => { Directory = n.GetStringValue(); } },
                { "includeMountedFileSystems", n => { IncludeMountedFileSystems = n.GetBoolValue(); } },
                { "filters", n => { Filters = n.GetCollectionOfObjectValues<BackupRuleFilterDTO>(BackupRuleFilterDTO.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteEnumValue<BackupRuleRangeType>("type", Type);
            writer.WriteStringValue("directory", Directory);
            writer.WriteBoolValue("includeMountedFileSystems", IncludeMountedFileSystems);
            writer.WriteCollectionOfObjectValues<BackupRuleFilterDTO>("filters", Filters);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
