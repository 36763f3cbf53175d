namespace ElviLor.Enc.Net;

/// <summary>
/// 레코딩 상태
/// </summary>
public interface IRecordingStatus
{
    /// <summary>
    /// 상태 발생 시간
    /// </summary>
    DateTimeOffset TimeStamp { get; }

    /// <summary>
    /// 샘플 타입
    /// </summary>
    Type Type { get; }

    /// <summary>
    /// 레코딩 유닛
    /// </summary>
    IRecordingUnit Unit { get; }

    /// <summary>
    /// 현재 레코딩된 횟수
    /// </summary>
    int CurrentCount { get; }

    /// <summary>
    /// 상태
    /// </summary>
    RecordingState State { get; }
}
