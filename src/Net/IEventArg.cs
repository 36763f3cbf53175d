using System.Runtime.ExceptionServices;

namespace ElviLor.Enc.Net;

/// <summary>
/// 비동기 pattern 이벤트
/// </summary>
public interface IEventArg : IDisposable
{
    /// <summary>
    /// 유저 토큰
    /// </summary>
    object UserToken { get; set; }

    /// <summary>
    /// Creates the completion source whose bool result callers await for this operation.
    /// </summary>
    TaskCompletionSource<bool> InitializeTaskCompletionSource();

    /// <summary>
    /// 메모리 버퍼 설정
    /// </summary>
    /// <param name="memory"></param>
    void SetBuffer(Memory<byte> memory);

    void Complete();
    
    void Validate();
    
    void Reset();
}
