using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// <see cref="ChannelPipeline"/> 핸들러
/// \~korean
/// </summary>
public interface IChannelHandler
{
    /// <summary>
    /// Channel이 EventLoop에 등록되었을때 호출됨을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void ChannelRegistered(IChannelHandlerContext context);

    /// <summary>
    /// Channel이 EventLoop에 등록 해제되었을때 호출됨을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void ChannelUnregistered(IChannelHandlerContext context);

    /// <summary>
    /// Channel이 활성화되어 있음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void ChannelActive(IChannelHandlerContext context);

    /// <summary>
    /// Channel이 비활성화되어 있음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void ChannelInactive(IChannelHandlerContext context);

    /// <summary>
    /// Channel에서 데이터가 읽혔음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="message"></param>
    void ChannelRead(IChannelHandlerContext context, object message);


    /// <summary>
    /// Channel의 마지막 메시지가 처리됨을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void ChannelReadComplete(IChannelHandlerContext context);

    /// <summary>
    /// 쓰기가 가능할 때 호출됨을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void ChannelWritabilityChanged(IChannelHandlerContext context);


    /// <summary>
    /// 핸들러가 Channel의 실제 인스턴스에 추가되었음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void HandlerAdded(IChannelHandlerContext context);

    /// <summary>
    /// 핸들러가 Channel에서 제거되었음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    void HandlerRemoved(IChannelHandlerContext context);


    /// <summary>
    /// 메시지를 썼음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    Task WriteAsync(IChannelHandlerContext context, object message);

    /// <summary>
    /// Pushes out messages written so far; WriteAndFlushAsync does both steps in one call.
    /// </summary>
    void Flush(IChannelHandlerContext context);

    /// <summary>
    /// Channel에 읽도록 요청합니다
    /// </summary>
    /// <param name="context"></param>
    void Read(IChannelHandlerContext context);

    /// <summary>
    /// 메시지를 작성하고 Flush 했음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    Task WriteAndFlushAsync(IChannelHandlerContext context, object message);

    /// <summary>
    /// StartAsync and StopAsync mirror the channel's start and stop, taking the handler context.
    /// </summary>
    Task StartAsync(IChannelHandlerContext context);

    Task StopAsync(IChannelHandlerContext context);


    /// <summary>
    /// Channel에 사용자 이벤트를 트리거했음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="evt"></param>
    void UserEventTriggered(IChannelHandlerContext context, object evt);
    
    /// <summary>
    /// Binds to localAddress through this handler's context.
    /// </summary>
    Task BindAsync(IChannelHandlerContext context, EndPoint localAddress);

    /// <summary>
    /// localAddress selects the local endpoint used alongside remoteAddress for the connection.
    /// </summary>
    Task ConnectAsync(IChannelHandlerContext context, EndPoint remoteAddress, EndPoint localAddress);

    /// <summary>
    /// Disconnect and close are separate calls, so a handler can treat them differently.
    /// </summary>
    Task DisconnectAsync(IChannelHandlerContext context);

    Task CloseAsync(IChannelHandlerContext context);

    /// <summary>
    /// Deregisters the channel from its event loop, the counterpart of ChannelRegistered.
    /// </summary>
    Task DeregisterAsync(IChannelHandlerContext context);

    
    /// <summary>
    /// Exception이 발생했음을 나타냅니다.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="exception"></param>
    void ExceptionCaught(IChannelHandlerContext context, Exception exception);
}
