using System.Diagnostics.CodeAnalysis;

namespace Tallatix.Sbr.OsAgent.Database.Models;

/// <summary>
/// A stored property of the agent: Key is the number of a Services.PropertyKey, Value its JSON.
/// </summary>
[SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Global")]
public class Property
{
    public int Key { get; init; }

    public string? Value { get; init; }
}
