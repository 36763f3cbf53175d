namespace ElviLor.Enc.Net;

/// <summary>
/// This Parent hides IEventExecutor.Parent and returns the owning loop group.
/// </summary>
public interface IEventLoop : IEventExecutor, IEventLoopGroup
{
    /// <summary>
    /// 상위 이벤트 lopp
    /// </summary>
    IEventLoopGroup Parent { get; }
}
