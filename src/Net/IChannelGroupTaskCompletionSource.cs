namespace ElviLor.Enc.Net;

/// <summary>
/// Enumerates the per-channel tasks of a group operation; Find returns the task for one channel.
/// </summary>
public interface IChannelGroupTaskCompletionSource : IEnumerable<Task>
{
    /// <summary>
    /// 채널 그룹
    /// </summary>
    IChannelGroup Group { get; }

    /// <summary>
    /// Fail Cause
    /// </summary>
    ChannelGroupException Cause { get; }

    /// <summary>
    /// 채널을 검색하여 반환
    /// </summary>
    /// <param name="channel"></param>
    /// <returns></returns>
    Task Find(IChannel channel);

    /// <summary>
    /// 성공인 채널도 있고 실패한 채널도 있는지 여부
    /// </summary>
    /// <returns></returns>
    bool IsPartialSuccess();

    /// <summary>
    /// 전부다 성공했는지 여부
    /// </summary>
    /// <returns></returns>
    bool IsSuccess();

    /// <summary>
    /// 성공한 채널 또는 실패한 채널이 있는지 여부
    /// </summary>
    /// <returns></returns>
    bool IsPartialFailure();
}
