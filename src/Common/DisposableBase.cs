namespace ElviLor.Enc.Common;

/// <summary>
/// 한 번만 해제되는 IDisposable/IAsyncDisposable 기본 구현입니다.
/// </summary>
public abstract class DisposableBase : IDisposable, IAsyncDisposable
{
  private int _disposed;

  /// <summary>
  /// 해제 여부
  /// </summary>
  protected bool IsDisposed => Volatile.Read(ref _disposed) != 0;

  /// <summary>
  /// 관리되는 리소스를 한 번만 해제합니다.
  /// </summary>
  public virtual void Dispose()
  {
    // Exchange returns the previous flag, so only the first caller, on any thread, runs cleanup.
    // Later calls return at once.
    if (Interlocked.Exchange(ref _disposed, 1) != 0)
      return;

    DisposeManagedResources();
    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// 관리되는 리소스를 비동기로 해제합니다.
  /// </summary>
  public virtual ValueTask DisposeAsync()
  {
    // Async disposal shares the synchronous path and its run-once guard.
    Dispose();
    return ValueTask.CompletedTask;
  }

  /// <summary>
  /// 이미 해제된 경우 <see cref="ObjectDisposedException"/>을 발생시킵니다.
  /// </summary>
  protected void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(IsDisposed, this);

  /// <summary>
  /// 관리되는 리소스를 해제합니다.
  /// </summary>
  protected virtual void DisposeManagedResources()
  {
  }
}
