namespace ElviLor.Enc.Net;

/// <summary>
/// 읽을 수 있는 객체
/// </summary>
public interface IReadable
{
    /// <summary>
    /// 데이터 수신 요청
    /// </summary>
    IChannel Read();
}
