namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Kind of a backup rule range.
    /// </summary>
    public enum BackupRuleRangeType
    {
        [EnumMember(Value = "File")]
        File,
        [EnumMember(Value = "Directory")]
        Directory,
    }
}
