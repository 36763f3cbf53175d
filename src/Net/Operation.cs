namespace ElviLor.Enc.Net;

/// <summary>
/// 전송체 작업 실행 도우미
/// </summary>
public static class Operation
{
    /// <summary>
    /// 지정 이벤트 루프에서 액션을 실행합니다.
    /// </summary>
    /// <param name="eventLoop">채널의 이벤트 루프</param>
    /// <param name="action">실행할 액션</param>
    public static void InvokeLater(IEventLoop eventLoop, Action action) => eventLoop.Execute(action);

    /// <summary>
    /// ExecutionContext 흐름을 억제한 상태로 액션을 즉시 실행합니다.
    /// 이미 억제된 상태이면 그대로 실행합니다.
    /// </summary>
    /// <param name="action">실행할 액션</param>
    public static void DoSuppressOperation(Action action)
    {
        // SuppressFlow throws when flow is already suppressed, so in that case the action runs as
        // is.
        if (ExecutionContext.IsFlowSuppressed())
        {
            action();
            return;
        }

        // Disposing the flow control restores the flow even when the action throws.
        using (ExecutionContext.SuppressFlow())
        {
            action();
        }
    }
}
