namespace ElviLor.Enc.Net;

/// <summary>
/// 이미 연결된 Channel에 다시 연결을 요청했을 때 발생하는 예외.
/// </summary>
public class AlreadyConnectedException : Exception
{
    /// <summary>
    /// Carries no message; the exception type alone signals the duplicate connect.
    /// </summary>
    public AlreadyConnectedException() { }
}
