namespace ElviLor.Enc.Net;

/// <summary>
/// 시뮬레이션 도메인
/// </summary>
public interface ISimulationDomain
{
    /// <summary>
    /// 채널 종류
    /// </summary>
    ChannelType Channel { get; }

    /// <summary>
    /// 도메인
    /// </summary>
    int Domain { get; }
}
