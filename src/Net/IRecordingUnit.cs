namespace ElviLor.Enc.Net;

/// <summary>
/// 레코딩 유닛 인터페이스
/// </summary>
public interface IRecordingUnit : IDisposable
{
    /// <summary>
    /// 타입 (출력)
    /// </summary>
    Type Type { get; }

    /// <summary>
    /// Pub/Sub 종류
    /// </summary>
    PubSubType PubSubType { get; }

    /// <summary>
    /// 레코딩 이름
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 레코딩을 오직 N회만 작동할지 여부
    /// </summary>
    bool IsRecordingCount { get; set; }

    /// <summary>
    /// 레코딩할 횟수
    /// </summary>
    int RecordingCount { get; set; }

    /// <summary>
    /// 레코더 활성화 여부
    /// </summary>
    bool IsRecording { get; set; }

    /// <summary>
    /// 레코더 출력 경로
    /// </summary>
    string RecordingPath { get; set; }

    /// <summary>
    /// 시리얼라이저
    /// </summary>
    ISerializer Serializer { get; }

    /// <summary>
    /// 레코딩 상태 관찰 가능 시퀀스
    /// </summary>
    IObservable<IRecordingStatus> Status { get; }

    /// <summary>
    /// 시뮬레이션 데이터 갱신 여부 요청
    /// </summary>
    void Update();

    /// <summary>
    /// 샘플 데이터 쓰기
    /// </summary>
    /// <param name="sample"></param>
    /// <returns></returns>
    Task WriteAsync(object sample);
}
