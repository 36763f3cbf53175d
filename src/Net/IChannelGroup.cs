namespace ElviLor.Enc.Net;

/// <summary>
/// 채널 그룹
/// </summary>
public interface IChannelGroup : ICollection<IChannel>, IComparable<IChannelGroup>
{
    /// <summary>
    /// 채널 그룹 이름
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 지정한 ID를 가진 채널 검색
    /// </summary>
    /// <param name="id">채널 ID</param>
    /// <returns></returns>
    IChannel Find(IChannelId id);

    /// <summary>
    /// 메시지를 전송한다.
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    Task WriteAsync(object message);

    /// <summary>
    /// 메시지를 전송한다.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="matcher"></param>
    /// <returns></returns>
    Task WriteAsync(object message, IChannelMatcher matcher);

    /// <summary>
    /// flush
    /// </summary>
    /// <returns></returns>
    IChannelGroup Flush();

    /// <summary>
    /// flush
    /// </summary>
    /// <param name="matcher"></param>
    /// <returns></returns>
    IChannelGroup Flush(IChannelMatcher matcher);

    /// <summary>
    /// 메시지 전송 + flush
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    Task WriteAndFlushAsync(object message);

    /// <summary>
    /// 메시지 전송 + flush
    /// </summary>
    /// <param name="message"></param>
    /// <param name="matcher"></param>
    /// <returns></returns>
    Task WriteAndFlushAsync(object message, IChannelMatcher matcher);

    /// <summary>
    /// 멤버 채널 시작
    /// </summary>
    /// <returns></returns>
    Task StartAsync();

    /// <summary>
    /// 멤버 채널 시작
    /// </summary>
    /// <param name="matcher"></param>
    /// <returns></returns>
    Task StartAsync(IChannelMatcher matcher);

    /// <summary>
    /// 멤버 채널 정지
    /// </summary>
    /// <returns></returns>
    Task StopAsync();

    /// <summary>
    /// ㅁ멤버 채널 정지
    /// </summary>
    /// <param name="matcher"></param>
    /// <returns></returns>
    Task StopAsync(IChannelMatcher matcher);

    /// <summary>
    /// Deregisters member channels from their event loops, like StartAsync and StopAsync acting on
    /// all members.
    /// </summary>
    Task DeregisterAsync();

    /// <summary>
    /// Only channels for which matcher.Matches returns true are deregistered.
    /// </summary>
    Task DeregisterAsync(IChannelMatcher matcher);
}
