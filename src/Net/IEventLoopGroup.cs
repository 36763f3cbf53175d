using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// 이벤트 루프 그룹 인터페이스
/// </summary>
public interface IEventLoopGroup : IEventExecutorGroup
{
    /// <summary>
    /// 루프 실행자 리스트
    /// </summary>
    IEnumerable<IEventLoop> Executors { get; }

    /// <summary>
    /// 다음 이벤트 루프 가져오기
    /// </summary>
    /// <returns></returns>
    IEventLoop GetNext();

    /// <summary>
    /// 채널 등록
    /// </summary>
    /// <returns></returns>
    Task RegisterAsync(IChannel channel);
}
