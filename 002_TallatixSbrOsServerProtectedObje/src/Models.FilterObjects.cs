namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Which children to list.
    /// </summary>
    public enum FilterObjects
    {
        [EnumMember(Value = "Files")]
        Files,
        [EnumMember(Value = "Directories")]
        Directories,
    }
}
