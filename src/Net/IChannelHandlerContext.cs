using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// <see cref="IChannelHandler"/>의 컨텍스트 인터페이스
/// \~korean
/// </summary>
public interface IChannelHandlerContext
{
    /// <summary>
    /// Channel
    /// </summary>
    IChannel Channel { get; }

    /// <summary>
    /// transport
    /// </summary>
    ITransport Transport { get; }

    /// <summary>
    /// Event Executor
    /// </summary>
    IEventExecutor Executor { get; }

    /// <summary>
    /// Handler 이름
    /// </summary>
    string Name { get; }

    /// <summary>
    /// IChannelHandler
    /// </summary>
    IChannelHandler Handler { get; }

    /// <summary>
    /// 제거 여부
    /// </summary>
    bool Removed { get; }


    /// <summary>
    /// Channel Registered 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireChannelRegistered();

    /// <summary>
    /// Channel UnRegistered 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireChannelUnregistered();

    /// <summary>
    /// Channel Active 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireChannelActive();

    /// <summary>
    /// Channel InActive 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireChannelInactive();

    /// <summary>
    /// Channel Read 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireChannelRead(object message);

    /// <summary>
    /// ChannelReadComplete 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireChannelReadComplete();

    /// <summary>
    /// ChannelWritabilityChanged 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireChannelWritabilityChanged();

    /// <summary>
    /// ExceptionCaught 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireExceptionCaught(Exception ex);

    /// <summary>
    /// UserEventTriggered 이벤트를 다음 핸들러에 전달
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FireUserEventTriggered(object evt);

    /// <summary>
    /// Members from here start operations from this context; the Fire methods above pass events
    /// onward.
    /// </summary>
    Task DeregisterAsync();

    Task WriteAsync(object message);

    /// <summary>
    /// Returns a context rather than a Task, so Flush and Read can be chained.
    /// </summary>
    IChannelHandlerContext Flush();

    IChannelHandlerContext Read();

    Task WriteAndFlushAsync(object message);

    Task StartAsync();

    Task StopAsync();

    Task BindAsync(EndPoint localAddress);

    /// <summary>
    /// Overload without a local endpoint; the next one also takes localAddress.
    /// </summary>
    Task ConnectAsync(EndPoint remoteAddress);

    Task ConnectAsync(EndPoint remoteAddress, EndPoint localAddress);

    /// <summary>
    /// DisconnectAsync and CloseAsync are distinct; the pipeline and handler each have both.
    /// </summary>
    Task DisconnectAsync();

    Task CloseAsync();
}
