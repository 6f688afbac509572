namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// What a backup does when a VSS snapshot can not be made.
    /// </summary>
    public enum VssFallbackOption
    {
        [EnumMember(Value = "Ignore")]
        Ignore,
        [EnumMember(Value = "Optional")]
        Optional,
        [EnumMember(Value = "Required")]
        Required,
    }
}
