using System.Collections.Immutable;

namespace ElviLor.Enc.Net;

/// <summary>
/// 시뮬레이션 유닛 인터페이스
/// </summary>
public interface ISimulationUnit : ISimulationUnitMetadata, IDisposable
{
    /// <summary>
    /// 엔진
    /// </summary>
    ISimulationEngine Engine { get; }

    /// <summary>
    /// 후처리 객체
    /// </summary>
    IPostProcessor PostProcessor { get; set; }

    /// <summary>
    /// 서브스크라이브에 연결된 도메인 리스트
    /// </summary>
    ImmutableList<ISimulationDomain> TargetDomains { get; }

    /// <summary>
    /// 채널 종류 리스트
    /// </summary>
    ImmutableList<ChannelType> ChannelTypes { get; }

    /// <summary>
    /// 실행 여부
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// 샘플 데이터
    /// </summary>
    object Output { get; set; }

    /// <summary>
    /// 시뮬레이션 동작 여부
    /// </summary>
    bool SimulationOn { get; set; }

    /// <summary>
    /// 엔진 참조 갱신
    /// </summary>
    /// <param name="engine"></param>
    void Bind(ISimulationEngine engine);
    
    /// <summary>
    /// 시뮬레이션 시작
    /// </summary>
    void SimulationStart();

    /// <summary>
    /// 시뮬레이션 정지
    /// </summary>
    void SimulationStop();
    
    /// <summary>
    /// 연결 도메인 여부
    /// </summary>
    /// <param name="domain"></param>
    /// <returns></returns>
    bool IsConnectedDomain(int domain);

    /// <summary>
    /// 데이터 처리
    /// </summary>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    /// <returns></returns>
    Task HandleAsync(object sample = null, int domain = 0);

    /// <summary>
    /// 쓰기
    /// </summary>
    /// <param name="sample"></param>
    /// <param name="channel"></param>
    /// <param name="domain"></param>
    /// <returns></returns>
    Task WriteAsync(object sample, ChannelType channel = ChannelType.All, int domain = 0);

    /// <summary>
    /// 쓰기
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="domain"></param>
    /// <returns></returns>
    Task WriteAsync(ChannelType channel = ChannelType.All, int domain = 0);

    /// <summary>
    /// 업데이트
    /// </summary>
    /// <param name="sample"></param>
    /// <param name="channel"></param>
    /// <param name="domain"></param>
    /// <returns></returns>
    Task UpdateAsync(object sample, ChannelType channel = ChannelType.All, int domain = 0);

    /// <summary>
    /// 업데이트
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="domain"></param>
    /// <returns></returns>
    Task UpdateAsync(ChannelType channel = ChannelType.All, int domain = 0);
}
