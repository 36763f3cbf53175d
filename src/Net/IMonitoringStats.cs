namespace ElviLor.Enc.Net;

/// <summary>
/// Aggregated statistics for one sample type; periods are plain doubles with no unit in the type.
/// </summary>
public interface IMonitoringStats
{
    /// <summary>
    /// 샘플 타입
    /// </summary>
    Type Type { get; }

    /// <summary>
    /// Software codes of the publishing and subscribing sides, as in IMonitoringMessage.
    /// </summary>
    int PublisherSWCode { get; }
    
    int SubscriberSWCode { get; }

    /// <summary>
    /// 최근 타임 스탬프
    /// </summary>
    DateTimeOffset LatestTimeStamp { get; }

    /// <summary>
    /// 채널 타입
    /// </summary>
    ChannelType Channel { get; }

    /// <summary>
    /// 총 발생 횟수
    /// </summary>
    long Count { get; }

    /// <summary>
    /// 계약 주기
    /// </summary>
    double ContractedPeriod { get; }

    /// <summary>
    /// 최근 발생 주기
    /// </summary>
    double CurrentPeriod { get; }

    /// <summary>
    /// 평균 발생 주기
    /// </summary>
    double MeanPeriod { get; }

    /// <summary>
    /// 최소 발생 주기
    /// </summary>
    double MinPeriod { get; }

    /// <summary>
    /// 최대 발생 주기
    /// </summary>
    double MaxPeriod { get; }
}
