// Replacement for the TallyConnector package, which NuGet does not serve here: its exceptions.
namespace TallyConnector.Core.Exceptions;

/// <summary>Tally could not be reached over HTTP.</summary>
public class TallyConnectivityException : Exception
{
    public TallyConnectivityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
