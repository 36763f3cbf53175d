namespace ElviLor.Enc.Net;

/// <summary>
/// 실행자 인터페이스
/// </summary>
public interface IExecutor
{
    /// <summary>
    /// 작업을 실행한다.
    /// </summary>
    /// <param name="task"></param>
    void Execute(IRunnable task);

    /// <summary>
    /// 액션을 실행한다.
    /// </summary>
    /// <param name="action"></param>
    /// <param name="state"></param>
    void Execute(Action<object> action, object state);

    /// <summary>
    /// 액션을 실행한다.
    /// </summary>
    /// <param name="action"></param>
    void Execute(Action action);

    /// <summary>
    /// 액션을 실행한다.
    /// </summary>
    /// <param name="action"></param>
    /// <param name="context"></param>
    /// <param name="state"></param>
    void Execute(Action<object, object> action, object context, object state);
}
