namespace ElviLor.Enc.Net;

/// <summary>
/// 메시지 인터페이스
/// </summary>
public interface IMonitoringMessage
{
    /// <summary>
    /// 시간
    /// </summary>
    DateTimeOffset TimeOffset { get; }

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

    /// <summary>
    /// 타입
    /// </summary>
    string Type { get; }
}
