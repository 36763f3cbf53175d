using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// Transport that takes the destination endpoint with each message.
/// </summary>
public interface IAddressableTransport
{
    /// <summary>
    /// 메시지를 리모트로 전송한다.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="remote"></param>
    void WriteTo(ReadOnlyMemory<byte> message, EndPoint remote);
}
