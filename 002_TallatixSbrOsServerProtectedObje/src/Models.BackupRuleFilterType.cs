namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Kind of a backup rule filter.
    /// </summary>
    public enum BackupRuleFilterType
    {
        [EnumMember(Value = "Regex")]
        Regex,
    }
}
