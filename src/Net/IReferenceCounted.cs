namespace ElviLor.Enc.Net;

/// <summary>
/// 리소스 관리 인터페이스
/// </summary>
public interface IReferenceCounted : IDisposable
{
    /// <summary>
    /// Current reference count, raised by Retain and lowered by Release.
    /// </summary>
    int ReferenceCount { get; }

    /// <summary>
    /// 참조 증가
    /// </summary>
    /// <returns></returns>
    int Retain();

    /// <summary>
    /// 참조 해제
    /// </summary>
    /// <returns></returns>
    bool Release();
}
