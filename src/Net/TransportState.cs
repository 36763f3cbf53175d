namespace ElviLor.Enc.Net;

/// <summary>
/// 전송체 상태 플래그
/// </summary>
[Flags]
public enum TransportState
{
    /// <summary>
    /// 열림
    /// </summary>
    Open = 1,

    /// <summary>
    /// 읽기 예약됨
    /// </summary>
    ReadScheduled = 2,

    /// <summary>
    /// 쓰기 예약됨
    /// </summary>
    WriteScheduled = 4,

    /// <summary>
    /// 활성화
    /// </summary>
    Active = 8,
}
