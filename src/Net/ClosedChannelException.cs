using System.IO;

namespace ElviLor.Enc.Net;

/// <summary>
/// 닫힌 Channel에 대한 I/O 요청이 완료되지 못했음을 나타내는 예외.
/// </summary>
public class ClosedChannelException : IOException
{
    /// <summary>
    /// <see cref="ClosedChannelException"/> 클래스의 새로운 인스턴스를 초기화합니다.
    /// </summary>
    public ClosedChannelException() { }

    /// <summary>
    /// <see cref="ClosedChannelException"/> 클래스의 새로운 인스턴스를 초기화합니다.
    /// </summary>
    /// <param name="message">예외 메시지.</param>
    /// <param name="innerException">원인이 되는 내부 예외.</param>
    public ClosedChannelException(string? message, Exception? innerException) : base(message, innerException) { }
}
