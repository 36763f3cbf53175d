using System.Threading;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// 스케줄 실행 서비스 인터페이스
/// </summary>
public interface IScheduledExecutorService : IExecutorService
{
    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    IScheduledTask Schedule(IRunnable action, TimeSpan delay);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    IScheduledTask Schedule(Action action, TimeSpan delay);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="state"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    IScheduledTask Schedule(Action<object> action, object state, TimeSpan delay);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="context"></param>
    /// <param name="state"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    IScheduledTask Schedule(Action<object, object> action, object context, object state, TimeSpan delay);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    Task ScheduleAsync(Action action, TimeSpan delay);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="delay"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task ScheduleAsync(Action action, TimeSpan delay, CancellationToken cancellationToken);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="state"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    Task ScheduleAsync(Action<object> action, object state, TimeSpan delay);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="state"></param>
    /// <param name="delay"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task ScheduleAsync(Action<object> action, object state, TimeSpan delay, CancellationToken cancellationToken);

    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="context"></param>
    /// <param name="state"></param>
    /// <param name="delay"></param>
    /// <returns></returns>
    Task ScheduleAsync(Action<object, object> action, object context, object state, TimeSpan delay);
    
    /// <summary>
    /// 특정 지속 시간이 지난 후에 작업 스케줄 생성
    /// </summary>
    /// <param name="action"></param>
    /// <param name="context"></param>
    /// <param name="state"></param>
    /// <param name="delay"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task ScheduleAsync(Action<object, object> action, object context, object state, TimeSpan delay, CancellationToken cancellationToken);
}
