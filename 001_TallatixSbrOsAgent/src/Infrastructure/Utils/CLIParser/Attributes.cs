/*
 * Three property attributes hold metadata for a command-line parser. Options and commands each
 * carry a short name, a long name and a help description, while command parameters carry a display
 * name and a required flag.
 */
namespace Tallatix.Sbr.OsAgent.Infrastructure.Utils.CLIParser;

[AttributeUsage(AttributeTargets.Property)]
internal class OptionAttribute(string shortName, string longName, string description) : Attribute
{
    public string ShortName { get; } = shortName;
    public string LongName { get; } = longName;
    public string Description { get; } = description;
}

[AttributeUsage(AttributeTargets.Property)]
internal class CommandAttribute(string shortName, string longName, string description) : Attribute
{
    public string ShortName { get; } = shortName;
    public string LongName { get; } = longName;
    public string Description { get; } = description;
}

[AttributeUsage(AttributeTargets.Property)]
internal class CommandParameterAttribute : Attribute
{
    public string DisplayName { get; private set; }
    public bool Required { get; private set; }
    /// <summary>
    /// A parameter is required unless false is passed explicitly.
    /// </summary>
    public CommandParameterAttribute(string displayName, bool required = true)
    {
        DisplayName = displayName;
        Required = required;
    }
}
