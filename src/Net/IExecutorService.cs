using System.Threading;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// 실행자 인터페이스
/// </summary>
public interface IExecutorService : IExecutor
{
    /// <summary>
    /// 종료 여부
    /// </summary>
    bool IsShutdown { get; }

    /// <summary>
    /// 종료 여부
    /// </summary>
    bool IsTerminated { get; }

    /// <summary>
    /// 태스크 제출
    /// </summary>
    /// <param name="task"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task<T> SubmitAsync<T>(Func<T> task);

    /// <summary>
    /// 태스크 제출
    /// </summary>
    /// <param name="task"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task<T> SubmitAsync<T>(Func<T> task, CancellationToken cancellationToken);

    /// <summary>
    /// 태스크 제출
    /// </summary>
    /// <param name="task"></param>
    /// <param name="state"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task<T> SubmitAsync<T>(Func<object, T> task, object state);

    /// <summary>
    /// 태스크 제출
    /// </summary>
    /// <param name="task"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task<T> SubmitAsync<T>(Func<object, T> task, object state, CancellationToken cancellationToken);

    /// <summary>
    /// 태스크 제출
    /// </summary>
    /// <param name="task"></param>
    /// <param name="context"></param>
    /// <param name="state"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task<T> SubmitAsync<T>(Func<object, object, T> task, object context, object state);
    
    /// <summary>
    /// 태스크 제출
    /// </summary>
    /// <param name="task"></param>
    /// <param name="context"></param>
    /// <param name="state"></param>
    /// <param name="cancellationToken"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task<T> SubmitAsync<T>(Func<object, object, T> task, object context, object state, CancellationToken cancellationToken);
}
