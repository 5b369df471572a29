namespace SpaceAce.App.Scanning;

/// <summary>Thrown by the elevated Turbo path with a stable reason code.</summary>
public sealed class TurboUnavailableException : Exception
{
    /// <summary>
    /// The reason is also the message, so it reaches the view unchanged as the fallback reason.
    /// </summary>
    public TurboUnavailableException(string reason) : base(reason) => Reason = reason;
    public string Reason { get; }
}
