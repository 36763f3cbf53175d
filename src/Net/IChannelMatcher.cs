namespace ElviLor.Enc.Net;

/// <summary>
/// 채널 매칭
/// </summary>
public interface IChannelMatcher
{
    /// <summary>
    /// 지명 채널에 매칭
    /// </summary>
    /// <param name="channel"></param>
    /// <returns></returns>
    bool Matches(IChannel channel);
}
