namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Why the server refused an object.
    /// </summary>
    public enum MetadataError
    {
        [EnumMember(Value = "ParentNotFound")]
        ParentNotFound,
        [EnumMember(Value = "ObjectNotFound")]
        ObjectNotFound,
    }
}
