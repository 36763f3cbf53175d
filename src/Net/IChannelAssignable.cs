namespace ElviLor.Enc.Net;

/// <summary>
/// Assign takes a ChannelType, but Unassign identifies the entry only by channel.
/// </summary>
public interface IChannelAssignable
{
    /// <summary>
    /// 채널 DDS instance 지정
    /// </summary>
    void Assign(ChannelType channelType, IChannel channel);

    /// <summary>
    /// 채널 DDS instance 해제
    /// </summary>
    /// <returns></returns>
    void Unassign(IChannel channel);
}
