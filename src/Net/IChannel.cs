namespace ElviLor.Enc.Net;

/// <summary>
/// 통신 채널
/// </summary>
public interface IChannel : IWritable
{
    /// <summary>
    /// 채널 아이디
    /// </summary>
    IChannelId Id { get; }

    /// <summary>
    /// 채널 타입
    /// </summary>
    ChannelType ChannelType { get; set; }

    /// <summary>
    /// 연결된 이벤트 루프
    /// </summary>
    IEventLoop EventLoop { get; }

    /// <summary>
    /// 연결된 부모 채널
    /// </summary>
    IChannel Parent { get; }

    /// <summary>
    /// 연결된 통신 구현체
    /// </summary>
    ITransport Transport { get; set; }

    /// <summary>
    /// 액티브 여부
    /// </summary>
    bool Active { get; }

    /// <summary>
    /// 등록 여부
    /// </summary>
    bool Registered { get; }

    /// <summary>
    /// 파이프라인 정보
    /// </summary>
    IChannelPipeline Pipeline { get; }

    /// <summary>
    /// 이벤트 루프에 등록
    /// </summary>
    /// <param name="eventLoop"></param>
    /// <returns></returns>
    Task RegisterAsync(IEventLoop eventLoop);

    /// <summary>
    /// 등록 취소
    /// </summary>
    /// <returns></returns>
    Task DeregisterAsync();

    /// <summary>
    /// 채널 시작
    /// </summary>
    /// <returns></returns>
    Task StartAsync();

    /// <summary>
    /// 채널 정지
    /// </summary>
    /// <returns></returns>
    Task StopAsync();
}
