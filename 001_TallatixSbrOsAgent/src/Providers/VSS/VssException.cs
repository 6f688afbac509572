// ReSharper disable once CheckNamespace
namespace Tallatix.Sbr.OsAgent.Providers.VSS;

public class VssException : Exception
{
    /// <summary>
    /// Keeps the original failure as the inner exception, so its cause and stack survive.
    /// </summary>
    public VssException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public VssException(string message) : base(message)
    {
    }
}
