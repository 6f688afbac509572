/*
 * Names operating system variants, sent as their exact EnumMember text in both RegisterRequest and
 * ReRegisterRequest.
 */
namespace Tallatix.Sbr.OsServer.Models
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Operating system variant.
    /// </summary>
    public enum OSVariant
    {
        [EnumMember(Value = "Desktop")]
        Desktop,
        [EnumMember(Value = "Server")]
        Server,
    }
}
