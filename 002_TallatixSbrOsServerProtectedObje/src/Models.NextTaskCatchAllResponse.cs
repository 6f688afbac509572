namespace Tallatix.Sbr.OsServer.Models
{
    using Microsoft.Kiota.Abstractions.Extensions;
    using Microsoft.Kiota.Abstractions.Serialization;
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Answer to the task poll: a new task, the tasks the server sees as running and the feature toggles.
    /// </summary>
    public class NextTaskCatchAllResponse : IAdditionalDataHolder, IParsable 
    {
        /// <summary>Stores additional data not described in the OpenAPI description found when deserializing. Can be used for serialization as well.</summary>
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>The newTask property</summary>
        public NextTaskResponse? NewTask { get; set; }
        /// <summary>The runningTasks property</summary>
        public List<string>? RunningTasks { get; set; }
        /// <summary>The featureToggles property</summary>
        public List<NextTaskFeatureToggleDTO>? FeatureToggles { get; set; }
        /// <summary>
        /// Instantiates a new nextTaskCatchAllResponse and sets the default values.
        /// </summary>
        public NextTaskCatchAllResponse() {
            AdditionalData = new Dictionary<string, object>();
        }
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static NextTaskCatchAllResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            return new NextTaskCatchAllResponse();
        }
        /// <summary>
        /// The deserialization information for the current model
        /// </summary>
        /// <returns>A IDictionary&lt;string, Action&lt;IParseNode&gt;&gt;</returns>
        public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() {
            return new Dictionary<string, Action<IParseNode>> {
                { "newTask", n => { NewTask = n.GetObjectValue<NextTaskResponse>(NextTaskResponse.CreateFromDiscriminatorValue); } },
                { "runningTasks", n => { RunningTasks = n.GetCollectionOfPrimitiveValues<string>()?.AsList(); } },
                { "featureToggles", n => { FeatureToggles = n.GetCollectionOfObjectValues<NextTaskFeatureToggleDTO>(NextTaskFeatureToggleDTO.CreateFromDiscriminatorValue)?.AsList(); } },
            };
        }
        /// <summary>
        /// Serializes information the current object
        /// </summary>
        /// <param name="writer">Serialization writer to use to serialize this model</param>
        public virtual void Serialize(ISerializationWriter writer) {
            if(writer == null)
                throw new ArgumentNullException(nameof(writer));
            writer.WriteObjectValue<NextTaskResponse>("newTask", NewTask);
            writer.WriteCollectionOfPrimitiveValues<string>("runningTasks", RunningTasks);
            writer.WriteCollectionOfObjectValues<NextTaskFeatureToggleDTO>("featureToggles", FeatureToggles);
            writer.WriteAdditionalData(AdditionalData);
        }
    }
}
