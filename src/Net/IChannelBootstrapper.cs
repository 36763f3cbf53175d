namespace ElviLor.Enc.Net;

/// <summary>
/// 채널 부트스트렙 인터페이스
/// </summary>
public interface IChannelBootstrapper : IDisposable
{
    /// <summary>
    /// 시작
    /// </summary>
    Task StartAsync();

    /// <summary>
    /// 정지
    /// </summary>
    Task StopAsync();
}
