namespace Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace.Metadata
{
    using Microsoft.Kiota.Abstractions.Serialization;
    using Tallatix.Sbr.OsServer.ProtectedObjects.FileNamespace.Metadata;
    using System;
    /// <summary>
    /// This class is obsolete. Use metadataPostResponse instead.
    /// </summary>
    [Obsolete("This class is obsolete. Use metadataPostResponse instead.")]
    public class MetadataResponse : MetadataPostResponse, IParsable 
    {
        /// <summary>
        /// Creates a new instance of the appropriate class based on discriminator value
        /// </summary>
        /// <param name="parseNode">The parse node to use to read the discriminator value and create the object</param>
        public static MetadataResponse CreateFromDiscriminatorValue(IParseNode parseNode) {
            if(parseNode == null)
                throw new ArgumentNullException(nameof(parseNode));
            // Hides the base factory so callers of the obsolete type get a MetadataResponse rather
            // than the base class, with the same empty-field behaviour it inherits.
            return new MetadataResponse();
        }
    }
}
