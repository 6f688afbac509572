/*
 * Numeric error codes sent to the agent; Unknown is 0, so an ErrorCode that was never assigned
 * reads as Unknown.
 */
namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions
{
    public enum ErrorCode
    {
        Unknown = 0,
        AGENT_IS_DECOMMISSIONED = 1000,
        INCORRECT_CREDENTIALS = 1001,
        AGENT_NOT_REGISTERED = 1002,
        // Login refused for the OS variant the agent reports.
        OsVariantNotConfigured = 1003,
        /// <summary>
        /// The next code after OsVariantNotConfigured, in the same 1000-range as the other login
        /// and registration codes.
        /// </summary>
        OsVariantMismatch = 1004,
        UNEXPECTED_ERROR = 1999,
        /// <summary>
        /// Task-related codes start in the 3000 range and are not consecutive.
        /// </summary>
        TASK_NOT_RUNNING = 3007,
        OBJECT_NOT_FOUND = 3009,
        NO_SPACE_ON_STAGING = 3012,
        TASK_NOT_FOUND = 3013
    }
}
