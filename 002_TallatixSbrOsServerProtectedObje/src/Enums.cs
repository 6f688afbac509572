namespace Tallatix.Sbr.OsServer.Enums
{
    /// <summary>
    /// Marker of the Enums namespace that the agent imports; every enum it uses lives in Models.
    /// </summary>
    internal static class EnumsNamespace
    {
    }
}
