using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// 채널의 핸들러 리스트
/// </summary>
public interface IChannelPipeline : IEnumerable<IChannelHandler>
{
    /// <summary>
    /// 최전단에 이름을 지정 핸들러 추가
    /// </summary>
    /// <param name="name"></param>
    /// <param name="handler"></param>
    /// <param name="group"></param>
    /// <returns></returns>
    IChannelPipeline AddFirstNamed(string name, IChannelHandler handler, IEventExecutorGroup group = null);

    /// <summary>
    /// 최후단에 이름을 지정 핸들러 추가
    /// </summary>
    /// <param name="name"></param>
    /// <param name="handler"></param>
    /// <param name="group"></param>
    /// <returns></returns>
    IChannelPipeline AddLastNamed(string name, IChannelHandler handler, IEventExecutorGroup group = null);

    /// <summary>
    /// 지정한곳에 이름을 지정 핸들러 추가
    /// </summary>
    /// <param name="baseName">기준 핸들러 이름</param>
    /// <param name="name">추가 핸들러 이름</param>
    /// <param name="handler"></param>
    /// <param name="group"></param>
    /// <returns></returns>
    IChannelPipeline AddBefore(string baseName, string name, IChannelHandler handler, IEventExecutorGroup group = null);

    /// <summary>
    /// 지정한곳에 이름을 지정 핸들러 추가
    /// </summary>
    /// <param name="baseName">기준 핸들러 이름</param>
    /// <param name="name">추가 핸들러 이름</param>
    /// <param name="handler"></param>
    /// <param name="group"></param>
    /// <returns></returns>
    IChannelPipeline AddAfter(string baseName, string name, IChannelHandler handler, IEventExecutorGroup group = null);

    /// <summary>
    /// 최전단에 핸들러 추가
    /// </summary>
    /// <param name="handlers"></param>
    /// <returns></returns>
    IChannelPipeline AddFirst(params IChannelHandler[] handlers);

    /// <summary>
    /// 지정 이벤트 executor 그룹에 의해 최전단에 핸들러 추가
    /// </summary>
    /// <param name="group"></param>
    /// <param name="handlers"></param>
    /// <returns></returns>
    IChannelPipeline AddFirst(IEventExecutorGroup group, params IChannelHandler[] handlers);

    /// <summary>
    /// 최후단에 핸들러 추가
    /// </summary>
    /// <param name="handlers"></param>
    /// <returns></returns>
    IChannelPipeline AddLast(params IChannelHandler[] handlers);

    /// <summary>
    /// 지정 이벤트 executor 그룹에 의해 최후단에 핸들러 추가
    /// </summary>
    /// <param name="group"></param>
    /// <param name="handlers"></param>
    /// <returns></returns>
    IChannelPipeline AddLast(IEventExecutorGroup group, params IChannelHandler[] handlers);

    /// <summary>
    /// 지정 핸들러 제거
    /// </summary>
    /// <param name="handler"></param>
    /// <returns></returns>
    IChannelPipeline Remove(IChannelHandler handler);

    /// <summary>
    /// 지정 이름을 가진 핸들러 제거
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    IChannelHandler Remove(string name);

    /// <summary>
    /// 지정 타입을 가진 핸들러 제거
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    T Remove<T>() where T : class, IChannelHandler;

    /// <summary>
    /// 최전단 핸들러 제거
    /// </summary>
    /// <returns></returns>
    IChannelHandler RemoveFirst();

    /// <summary>
    /// 최후단 핸들러 제거
    /// </summary>
    /// <returns></returns>
    IChannelHandler RemoveLast();


    /// <summary>
    /// 핸들러 교체
    /// </summary>
    /// <param name="oldHandler"></param>
    /// <param name="newName"></param>
    /// <param name="newHandler"></param>
    /// <returns></returns>
    IChannelPipeline Replace(IChannelHandler oldHandler, string newName, IChannelHandler newHandler);

    /// <summary>
    /// 핸들러 교체
    /// </summary>
    /// <param name="oldName"></param>
    /// <param name="newName"></param>
    /// <param name="newHandler"></param>
    /// <returns></returns>
    IChannelHandler Replace(string oldName, string newName, IChannelHandler newHandler);

    /// <summary>
    /// 핸들러 교체
    /// </summary>
    /// <param name="newName"></param>
    /// <param name="newHandler"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    T Replace<T>(string newName, IChannelHandler newHandler) where T : class, IChannelHandler;

    /// <summary>
    /// 최전단 핸들러 가져오기
    /// </summary>
    /// <returns></returns>
    IChannelHandler First();

    /// <summary>
    /// 최전단 핸들러 가져오기
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext FirstContext();

    /// <summary>
    /// 최후단 핸들러 가져오기
    /// </summary>
    /// <returns></returns>
    IChannelHandlerContext LastContext();

    /// <summary>
    /// 최후단 핸들러 가져오기
    /// </summary>
    /// <returns></returns>
    IChannelHandler Last();

    /// <summary>
    /// 지정 타입의 핸들러 가져오기
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    T GetContext<T>() where T : class, IChannelHandler;

    /// <summary>
    /// 지정 핸들러의 핸들rㄹ context 가져오기
    /// </summary>
    /// <param name="handler"></param>
    /// <returns></returns>
    IChannelHandlerContext Context(IChannelHandler handler);

    /// <summary>
    /// 지정 이름을 갖은 핸들러의 핸들러 context 가져오기
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    IChannelHandlerContext Context(string name);

    /// <summary>
    /// 지정 타입의 핸들러의 핸들러 context 가져오기
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    IChannelHandlerContext Context<T>() where T : class, IChannelHandler;

    /// <summary>
    /// 연결된 채널
    /// </summary>
    IChannel Channel { get; }

    /// <summary>
    /// 채널 등록됨
    /// </summary>
    /// <returns></returns>
    IChannelPipeline FireChannelRegistered();

    /// <summary>
    /// 채널 등록 해제
    /// </summary>
    /// <returns></returns>
    IChannelPipeline FireChannelUnregistered();

    /// <summary>
    /// 채널 활성화됨
    /// </summary>
    /// <returns></returns>
    IChannelPipeline FireChannelActive();

    /// <summary>
    /// 채널 비활성화됨
    /// </summary>
    /// <returns></returns>
    IChannelPipeline FireChannelInactive();
    
    /// <summary>
    /// 에러 발생됨
    /// </summary>
    /// <param name="cause"></param>
    /// <returns></returns>
    IChannelPipeline FireExceptionCaught(Exception cause);

    /// <summary>
    /// 사용자 이벤트
    /// </summary>
    /// <param name="evt"></param>
    /// <returns></returns>
    IChannelPipeline FireUserEventTriggered(object evt);

    /// <summary>
    /// 메시지 읽음
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    IChannelPipeline FireChannelRead(object msg);

    /// <summary>
    /// 메시지 읽음 종료
    /// </summary>
    /// <returns></returns>
    IChannelPipeline FireChannelReadComplete();

    /// <summary>
    /// 채널의 쓰기 가능 상태 바뀜
    /// </summary>
    /// <returns></returns>
    IChannelPipeline FireChannelWritabilityChanged();

    /// <summary>
    /// 메시지 전송
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    Task WriteAsync(object msg);

    /// <summary>
    /// 채널 플러시
    /// </summary>
    /// <returns></returns>
    IChannelPipeline Flush();

    /// <summary>
    /// 메시지 전송 및 플러시
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    Task WriteAndFlushAsync(object msg);

    /// <summary>
    /// 지역 끝점에 채널 바인드
    /// </summary>
    /// <param name="localAddress"></param>
    /// <returns></returns>
    Task BindAsync(EndPoint localAddress);

    /// <summary>
    /// 원격 끝점에 채널 연결
    /// </summary>
    /// <param name="remoteAddress"></param>
    /// <returns></returns>
    Task ConnectAsync(EndPoint remoteAddress);

    /// <summary>
    /// 채널 연결 해제
    /// </summary>
    /// <returns></returns>
    Task DisconnectAsync();
    
    /// <summary>
    /// 채널 닫기
    /// </summary>
    /// <returns></returns>
    Task CloseAsync();
}
