namespace ElviLor.Enc.Net;

/// <summary>
/// 실행 이벤트량
/// </summary>
public interface IEventExecutor : IEventExecutorGroup
{
    /// <summary>
    /// 이벤트 executor를 소유하고있는 부모 이벤트 executor 그룹
    /// </summary>
    IEventExecutorGroup Parent { get; }
    
    /// <summary>
    /// 이벤트 루프가 호출측 스레드에서 실행 중인지 여부
    /// </summary>
    bool IsEventLoop { get; }

    /// <summary>
    /// 이벤트 루프가 호출측 스레드에서 실행 중인지 여부
    /// </summary>
    /// <param name="thread"></param>
    /// <returns></returns>
    bool IsInEventLoop(Thread thread);
}
