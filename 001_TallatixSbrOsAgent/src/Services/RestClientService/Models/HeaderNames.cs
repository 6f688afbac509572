/*
 * Constant HTTP header names, three of them prefixed for the product and two standard range
 * headers.
 */
namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Models
{
    internal static class HeaderNames
    {
        public const string TaskGuid = "sbr-task-guid";
        public const string TransferGuid = "sbr-transfer-guid";
        public const string AgentGuid = "sbr-agent-guid";
        /// <summary>
        /// Written in lowercase; HTTP header names are case-insensitive, so matching still works.
        /// </summary>
        public const string ContentRange = "content-range";
        public const string Range = "range";
    }
}
