/*
 * Names operating system types; each EnumMember value is the exact text written when serializing
 * and matched when parsing.
 */
namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Operating system type.
    /// </summary>
    public enum OSType
    {
        [EnumMember(Value = "Windows")]
        Windows,
        [EnumMember(Value = "Linux")]
        Linux,
        [EnumMember(Value = "MacOS")]
        MacOS,
    }
}
