using System.IO;

namespace ElviLor.Enc.Net;

/// <summary>
/// 원격지를 지정하지 않은 소켓에서 송수신 시 발생하는 예외.
/// </summary>
public class NotYetConnectedException : IOException
{
    /// <summary>
    /// Carries no message; it derives from IOException, so handlers for I/O errors catch it.
    /// </summary>
    public NotYetConnectedException() { }
}
