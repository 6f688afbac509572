namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// How a restore treats objects that already exist.
    /// </summary>
    public enum RestoreMode
    {
        [EnumMember(Value = "Full")]
        Full,
        [EnumMember(Value = "Skip")]
        Skip,
        [EnumMember(Value = "Overwrite")]
        Overwrite,
        [EnumMember(Value = "Metadata")]
        Metadata,
    }
}
