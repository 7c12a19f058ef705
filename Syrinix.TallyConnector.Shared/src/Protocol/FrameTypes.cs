namespace Syrinix.TallyConnector.Shared.Protocol;

/// <summary>The values of a frame's "type" member.</summary>
public static class FrameTypes
{
    public const string Request = "request";
    public const string Response = "response";
    public const string Heartbeat = "heartbeat";
}
