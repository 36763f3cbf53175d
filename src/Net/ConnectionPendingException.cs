namespace ElviLor.Enc.Net;

/// <summary>
/// 연결 시도 중인 Channel에 다시 연결을 요청했을 때 발생하는 예외.
/// </summary>
public class ConnectionPendingException : Exception
{
    /// <summary>
    /// Carries no message; the exception type alone signals a connect already in progress.
    /// </summary>
    public ConnectionPendingException() { }
}
