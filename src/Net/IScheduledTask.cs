using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// 스케줄링 작업 인터페이스
/// </summary>
public interface IScheduledTask
{
    /// <summary>
    /// 작업을 취소한다.
    /// </summary>
    /// <returns></returns>
    bool Cancel();

    /// <summary>
    /// 스케줄에 등록된 작동 시점
    /// </summary>
    PreciseTimeSpan Deadline { get; }

    /// <summary>
    /// Task 얻어오기
    /// </summary>
    Task Completion { get; }
    
    /// <summary>
    /// Having GetAwaiter makes a scheduled task directly usable with await.
    /// </summary>
    TaskAwaiter GetAwaiter();
}
