namespace Syrinix.TallyConnector.Agent.Executors;

/// <summary>
/// A failed operation, already shaped for the response frame's error object: the wire error code,
/// its message, and whether the hub may send the request again.
/// </summary>
public sealed class TallyExecutionException : Exception
{
    public TallyExecutionException(string code, string message, bool retryable = false, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        Retryable = retryable;
    }

    public string Code { get; }

    public bool Retryable { get; }
}
