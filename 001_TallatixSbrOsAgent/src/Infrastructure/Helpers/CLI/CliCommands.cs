/*
 * Declares the agent's command-line surface as attributed properties for the CLIParser utilities:
 * flags, top-level commands and the parameters each command takes. Each attribute pairs a short
 * name, a long name and help text. The nested classes list named parameters, each with a required
 * flag.
 */
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.CLIParser;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers.CLI;

internal class CliCommands
{
    [Option(shortName: "h", longName: "help", "Display this help screen.")]
    public bool? Help { get; set; }

    [Option(shortName: "v", longName: "version", "Display version information.")]
    public bool? Version { get; set; }

    [Command(shortName: "r", longName: "register", "Register the agent to the node.\n\t\tExample: https://<node_address>:15900")]
    public RegisterCommand Register { get; set; }
    
    [Command(shortName: "e", longName: "re-register", "Re-register the agent. Restart required.")] 
    public ReRegisterCommand ReRegister { get; set; }
    
    [Command(shortName: "m", longName: "rename", "Rename existing agent. Used with -n parameter. Restart required")]
    public RenameCommand Rename { get; set; }
    
    /// <summary>
    /// Takes a plain string value, unlike the other commands, which bind to parameter classes or
    /// nullable flags; the rename help text pairs it with -n.
    /// </summary>
    [Command(shortName: "n", longName: "name", "Set name for the agent (default: hostname)")]
    public string Name { get; set; }

    [Command(shortName: "g", longName: "guid", "Display GUID")]
    public bool? DisplayGuid { get; set; }

    /// <summary>
    /// Only the password is optional, so it is the only nullable property, while the required ones
    /// default to empty strings.
    /// </summary>
    public class RegisterCommand
    {
        [CommandParameter("admin_login", required: true)]
        public string AdminLogin { get; set; } = string.Empty;

        [CommandParameter("admin_password", required: false)]
        public string? AdminPassword { get; set; }
        
        [CommandParameter("node_address:port", required: true)]
        public string NodeAddress { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Same parameters as registration, plus the GUID of the existing agent.
    /// </summary>
    public class ReRegisterCommand
    {
        [CommandParameter("agent_guid", required: true)]
        public string Guid { get; set; } = string.Empty;

        [CommandParameter("admin_login", required: true)]
        public string AdminLogin { get; set; } = string.Empty;

        [CommandParameter("admin_password", required: false)]
        public string? AdminPassword { get; set; }
        
        [CommandParameter("node_address:port", required: true)]
        public string NodeAddress { get; set; } = string.Empty;
    }


    /// <summary>
    /// Rename takes credentials only; the new name comes from the separate Name property.
    /// </summary>
    public class RenameCommand
    {
        [CommandParameter("admin_login", required: true)]
        public string AdminLogin { get; set; } = string.Empty;
        
        [CommandParameter("admin_password", required: false)]
        public string? AdminPassword { get; set; }
    }
}
