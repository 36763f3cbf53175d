namespace ElviLor.Enc.Net;

/// <summary>
/// 시뮬레이션 된 메시지
/// </summary>
public interface ISimulatedMessage
{
    /// <summary>
    /// 샘플 데이터
    /// </summary>
    object Sample { get; }

    /// <summary>
    /// 시뮬레이션 발생 시간
    /// </summary>
    DateTimeOffset TimeStamp { get; }

    /// <summary>
    /// Pub/Sub 종류
    /// </summary>
    PubSubType PubSub { get; }

    /// <summary>
    /// 채널 종류
    /// </summary>
    ChannelType Channel { get; }

    /// <summary>
    /// 도메인
    /// </summary>
    int Domain { get; }

    /// <summary>
    /// 시뮬레이션 유닛
    /// </summary>
    ISimulationUnit SimulationUnit { get; }

    /// <summary>
    /// 레코딩 유닛
    /// </summary>
    IRecordingUnit RecordingUnit { get; }
}
