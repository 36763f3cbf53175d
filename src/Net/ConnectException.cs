using System;

namespace ElviLor.Enc.Net;

/// <summary>
/// 연결 요청 실패를 나타내는 예외
/// </summary>
public class ConnectException : Exception
{
    /// <inheritdoc/>
    public ConnectException(string? message, Exception? innerException) : base(message, innerException) { }
}
