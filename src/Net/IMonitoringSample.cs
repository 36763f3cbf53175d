namespace ElviLor.Enc.Net;

/// <summary>
/// 모니터링 샘플 인터페이스
/// </summary>
public interface IMonitoringSample
{
    /// <summary>
    /// 샘플
    /// </summary>
    object Sample { get; }

    /// <summary>
    /// 발행 시간
    /// </summary>
    DateTimeOffset TimeStamp { get; }

    /// <summary>
    /// 퍼블리쉬 S/W 코드
    /// </summary>
    int PublisherSWCode { get; }

    /// <summary>
    /// 서브스크라이브 S/W 코드
    /// </summary>
    int SubscriberSWCode { get; }

    /// <summary>
    /// 채널 종류
    /// </summary>
    ChannelType Channel { get; }
}
