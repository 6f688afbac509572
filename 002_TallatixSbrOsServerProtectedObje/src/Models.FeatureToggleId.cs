/*
 * Names the feature toggles the agent knows; each EnumMember value is the string that serializers
 * honoring that attribute read or write for the member.
 */
namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Feature toggles known to the agent.
    /// </summary>
    public enum FeatureToggleId
    {
        /// <summary>
        /// The Value string, not the member name, must match the server's toggle id.
        /// </summary>
        [EnumMember(Value = "UseChangedFilesList")]
        UseChangedFilesList,
        [EnumMember(Value = "MetadataRecovery")]
        MetadataRecovery,
        [EnumMember(Value = "ChangesRuleProcessing")]
        ChangesRuleProcessing,
        [EnumMember(Value = "BackupTimestamp")]
        BackupTimestamp,
    }
}
