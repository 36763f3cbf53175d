using System.IO;
using System.Net.Sockets;

namespace ElviLor.Enc.Net;

/// <summary>
/// 연결 시간 초과를 나타내는 예외
/// </summary>
public class ConnectTimeoutException : IOException
{
    /// <summary>
    /// 새로운 인스턴스를 생성합니다.
    /// </summary>
    /// <param name="message">Exception 메시지</param>
    public ConnectTimeoutException(string message) : base(message) { }

    /// <summary>
    /// 새로운 인스턴스를 생성합니다.
    /// </summary>
    public ConnectTimeoutException() : base() { }
}
