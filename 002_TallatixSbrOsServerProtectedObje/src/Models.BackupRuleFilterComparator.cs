namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Comparator of a backup rule condition.
    /// </summary>
    public enum BackupRuleFilterComparator
    {
        [EnumMember(Value = "Contains")]
        Contains,
    }
}
