namespace ElviLor.Enc.Net;

/// <summary>
/// 메시지 프로세서
/// </summary>
public interface IMessageProcessor
{
    /// <summary>
    /// 메시지 처리
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    bool ProcessMessage(object msg);
}
