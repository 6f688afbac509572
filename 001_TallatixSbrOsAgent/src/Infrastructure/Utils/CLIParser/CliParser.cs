using System.Reflection;
using System.Text;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Utils.CLIParser;

/// <summary>
/// A command-line error; Program prints its message on stderr and the usage on stdout.
/// </summary>
internal class CliParserException : Exception
{
    public CliParserException(string message) : base(message)
    {
    }
}

/// <summary>
/// Parsed options of T, or the first error met.
/// </summary>
internal record CliParserResult<T>(T Value, CliParserException? Error);

/// <summary>
/// Parses arguments into T by its attributes: an [Option] is a flag ("-h" or "--help"); a
/// [Command] is a flag when its type is bool?, takes the next argument when it is a string, and
/// otherwise takes the following arguments as the [CommandParameter] properties of its class, in
/// their order. Optional parameters are filled only by values beyond the required ones, so
/// "-r admin https://node" leaves the password empty while "-r admin secret https://node" sets it.
/// </summary>
internal static class CliParser<T> where T : new()
{
    public static CliParserResult<T> ParseArguments(string[] args)
    {
        var result = new T();
        try
        {
            for (var index = 0; index < args.Length; index++)
            {
                var (property, name) = Find(args[index]) ?? throw new CliParserException($"Unknown parameter '{args[index]}'");
                var values = args.Skip(index + 1).TakeWhile(arg => !arg.StartsWith('-')).ToList();

                if (property.PropertyType == typeof(bool?) || property.PropertyType == typeof(bool))
                {
                    property.SetValue(result, true);
                    continue;
                }

                if (property.PropertyType == typeof(string))
                {
                    if (values.Count == 0)
                        throw new CliParserException($"Missing values for parameter '{name}'");
                    property.SetValue(result, values[0]);
                    index++;
                    continue;
                }

                property.SetValue(result, ParseParameters(property.PropertyType, name, values));
                index += values.Count;
            }
        }
        catch (CliParserException e)
        {
            return new CliParserResult<T>(result, e);
        }

        return new CliParserResult<T>(result, null);
    }

    private static object ParseParameters(Type type, string name, List<string> values)
    {
        var parameters = type.GetProperties()
            .Select(p => (Property: p, Attribute: p.GetCustomAttribute<CommandParameterAttribute>()))
            .Where(p => p.Attribute is not null)
            .ToList();
        var required = parameters.Count(p => p.Attribute!.Required);
        if (values.Count < required)
            throw new CliParserException($"Missing values for parameter '{name}'");
        if (values.Count > parameters.Count)
            throw new CliParserException($"Too many values for parameter '{name}'");

        var command = Activator.CreateInstance(type)!;
        var optionalValues = values.Count - required;
        var valueIndex = 0;
        foreach (var (property, attribute) in parameters)
        {
            if (!attribute!.Required && optionalValues-- <= 0)
                continue;
            property.SetValue(command, values[valueIndex++]);
        }

        return command;
    }

    private static (PropertyInfo Property, string Name)? Find(string arg)
    {
        foreach (var property in typeof(T).GetProperties())
        {
            var (shortName, longName) = property.GetCustomAttribute<OptionAttribute>() is { } option
                ? (option.ShortName, option.LongName)
                : property.GetCustomAttribute<CommandAttribute>() is { } command
                    ? (command.ShortName, command.LongName)
                    : (null, null);
            if (shortName is null)
                continue;
            if (arg == $"-{shortName}" || arg == $"--{longName}")
                return (property, $"--{longName}");
        }

        return null;
    }
}

/// <summary>
/// Usage text of T: one entry per option and command with its parameters, &lt;required&gt; and
/// [optional], and its description.
/// </summary>
internal static class CliUsageGenerator<T>
{
    public static string GenerateUsage()
    {
        var usage = new StringBuilder();
        usage.AppendLine($"Usage: {typeof(T).Assembly.GetName().Name} [options]");
        foreach (var property in typeof(T).GetProperties())
        {
            var (shortName, longName, description) = property.GetCustomAttribute<OptionAttribute>() is { } option
                ? (option.ShortName, option.LongName, option.Description)
                : property.GetCustomAttribute<CommandAttribute>() is { } command
                    ? (command.ShortName, command.LongName, command.Description)
                    : (null, null, null);
            if (shortName is null)
                continue;

            var parameters = property.PropertyType == typeof(string)
                ? " <value>"
                : string.Concat(property.PropertyType.GetProperties()
                    .Select(p => p.GetCustomAttribute<CommandParameterAttribute>())
                    .Where(a => a is not null)
                    .Select(a => a!.Required ? $" <{a.DisplayName}>" : $" [{a.DisplayName}]"));
            usage.AppendLine($"  -{shortName}, --{longName}{parameters}");
            usage.AppendLine($"\t\t{description}");
        }

        return usage.ToString();
    }
}
