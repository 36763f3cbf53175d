using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// 이벤트 실행자 인터페이스
/// </summary>
public interface IEventExecutorGroup : IScheduledExecutorService
{
    /// <summary>
    /// 이벤트 executor 리스트
    /// </summary>
    IEnumerable<IEventExecutor> Executors { get; }
    
    /// <summary>
    /// 종료 중인지 여부
    /// </summary>
    bool IsShuttingDown { get; }

    /// <summary>
    /// 우아한 종료 (기다리지 않음)
    /// </summary>
    /// <returns></returns>
    Task ShutdownGracefullyAsync();

    /// <summary>
    /// 우아한 종료 (기다림)
    /// </summary>
    /// <param name="quietPeriod">quiet 기간</param>
    /// <param name="timeout">종료 하기전 제출된 모든 작업이 완료될 때 까지 기다리는 시간</param>
    /// <returns></returns>
    Task ShutdownGracefullyAsync(TimeSpan quietPeriod, TimeSpan timeout);

    /// <summary>
    /// 종료 완료시까지 기다림
    /// </summary>
    /// <returns></returns>
    Task TerminationCompletion { get; }

    /// <summary>
    /// 다음 Executor를 가져옴
    /// </summary>
    /// <returns></returns>
    IEventExecutor GetNext();
}
