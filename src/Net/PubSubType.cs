namespace ElviLor.Enc.Net;

/// <summary>
/// Pub/Sub 종류
/// </summary>
public enum PubSubType
{
    /// <summary>
    /// Publish
    /// </summary>
    Pub,

    /// <summary>
    /// Subscribe
    /// </summary>
    Sub,
}
