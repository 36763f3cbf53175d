namespace ElviLor.Enc.Net;

/// <summary>
/// 닫기 가능 인터페이스
/// </summary>
public interface IClosable
{
    /// <summary>
    /// 도어가 열려 있는지 여부
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// 도어 닫기
    /// </summary>
    void Close();
}
