namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Options of a backup or restore task.
    /// </summary>
    public class NextTaskResponseTaskOptionsDTO : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The forceFullBackup property</summary>
        public bool? ForceFullBackup { get; set; }
        /// <summary>The restoreMode property</summary>
        public RestoreMode? RestoreMode { get; set; }
        /// <summary>The restorePath property</summary>
        public string? RestorePath { get; set; }
        /// <summary>The restoreWithOriginalPath property</summary>
        public bool? RestoreWithOriginalPath { get; set; }
        /// <summary>
        /// Instantiates a new nextTaskResponseTaskOptionsDTO and sets the default values.
        /// </summary>
        public NextTaskResponseTaskOptionsDTO() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static NextTaskResponseTaskOptionsDTO CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new NextTaskResponseTaskOptionsDTO();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "forceFullBackup", n => { ForceFullBackup = n.GetBoolValue(); } },
                { "restoreMode", n => { RestoreMode = n.GetEnumValue<RestoreMode>(); } },
                { "restorePath", n => { RestorePath = n.GetStringValue(); } },
                { "restoreWithOriginalPath", n => { RestoreWithOriginalPath = n.GetBoolValue(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteBoolValue("forceFullBackup", ForceFullBackup);
            writer.WriteEnumValue<RestoreMode>("restoreMode", RestoreMode);
            writer.WriteStringValue("restorePath", RestorePath);
            writer.WriteBoolValue("restoreWithOriginalPath", RestoreWithOriginalPath);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
