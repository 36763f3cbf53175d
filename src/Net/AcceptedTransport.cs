namespace ElviLor.Enc.Net;

/// <summary>
/// 수락된 연결 하나와 수락기가 연결까지 준비한 Channel.
/// </summary>
public sealed class AcceptedTransport : IDisposable
{
    public AcceptedTransport(IChannel parent, ITransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        Parent = parent;
        Transport = transport;
    }

    /// <summary>
    /// 연결을 수락한 리스너 Channel이다.
    /// </summary>
    public IChannel Parent { get; }

    /// <summary>
    /// 같은 OS handle을 소유하는 수락된 Channel이다.
    /// </summary>
    public ITransport Transport { get; }

    /// <summary>
    /// Disposes only the transport; the listener in Parent stays open, and a transport that isn't
    /// IDisposable is left alone.
    /// </summary>
    public void Dispose() => (Transport as IDisposable)?.Dispose();
}
