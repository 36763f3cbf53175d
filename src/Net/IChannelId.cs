namespace ElviLor.Enc.Net;

/// <summary>
/// 채널 식별자 인터페이스
/// </summary>
public interface IChannelId : IComparable<IChannelId>
{
    /// <summary>
    /// 짧은 문자열로 변환
    /// </summary>
    /// <returns></returns>
    string AsShortText();

    /// <summary>
    /// 긴 문자열로 변환
    /// </summary>
    /// <returns></returns>
    string AsLongText();
}
