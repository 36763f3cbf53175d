using System.Collections.Immutable;

namespace ElviLor.Enc.Net;

/// <summary>
/// 시뮬레이션 엔진 인터페이스
/// </summary>
public interface ISimulationEngine : IDisposable
{
    /// <summary>
    /// 시뮬레이션 엔진 시작
    /// </summary>
    void SimulationStart();

    /// <summary>
    /// 시뮬레이션 엔진 정지
    /// </summary>
    void SimulationStop();

    /// <summary>
    /// 시뮬레이션 엔진 작동 여부
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// 도메인 구별 여부
    /// </summary>
    bool UseConnectedDomain { get; set; }

    /// <summary>
    /// 시뮬레이션 유닛 리스트
    /// </summary>
    ImmutableList<ISimulationUnit> SimulationUnits { get; }

    /// <summary>
    /// 레코딩 유닛 리스트
    /// </summary>
    ImmutableList<IRecordingUnit> RecordingUnits { get; }

    /// <summary>
    /// 테스트중인 퍼블리쉬 타입 리스트
    /// </summary>
    ImmutableList<Type> PubTypes { get; }

    /// <summary>
    /// 테스트중인 서브스크라이브 타입 리스트
    /// </summary>
    ImmutableList<Type> SubTypes { get; }

    /// <summary>
    /// Publish 관찰 가능 시퀀스
    /// </summary>
    IObservable<ISimulatedMessage> Pubs { get; }

    /// <summary>
    /// Subscribe 관찰 가능 시퀀스
    /// </summary>
    IObservable<ISimulatedMessage> Subs { get; }

    /// <summary>
    /// 시뮬레이션 중인 통신 인터페이스 목록
    /// </summary>
    ImmutableList<ITransport> Transports { get; }

    /// <summary>
    /// 통신 채널 추가
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="channelType"></param>
    /// <param name="domain"></param>
    /// <returns></returns>
    ISimulationEngine AddTransport(ITransport transport, ChannelType channelType, int domain = 0);

    /// <summary>
    /// 통신 인터페이스 제거
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="domain"></param>
    /// <returns></returns>
    ISimulationEngine RemoveTransport(ITransport transport, int domain = 0);

    /// <summary>
    /// 시뮬레이션 유닛 등록
    /// </summary>
    /// <param name="unit"></param>
    /// <returns></returns>
    ISimulationEngine RegisterUnit(ISimulationUnit unit);

    /// <summary>
    /// 레코더 유닛 등록
    /// </summary>
    /// <param name="unit"></param>
    /// <returns></returns>
    ISimulationEngine RegisterRecorder(IRecordingUnit unit);

    /// <summary>
    /// 모니터 유닛 등록
    /// </summary>
    /// <param name="unit"></param>
    /// <param name="transferOwnership"></param>
    /// <returns></returns>
    ISimulationEngine RegisterMonitoring(IMonitoringUnit unit, bool transferOwnership = true);

    /// <summary>
    /// 지정 도메인이 연결된 도메인인지 여부
    /// </summary>
    /// <param name="domain"></param>
    /// <returns></returns>
    bool IsConnectedDomain(int domain);

    #region I/O with Transport

    /// <summary>
    /// 읽기
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    void Read(ChannelType channel, object sample = null, int domain = 0);

    /// <summary>
    /// 데이터 처리
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    /// <param name="simulationUnit"></param>
    /// <returns></returns>
    Task HandleAsync(ChannelType channel, object sample = null, int domain = 0, ISimulationUnit simulationUnit = null);

    /// <summary>
    /// 쓰기
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    /// <param name="simulationUnit"></param>
    /// <returns></returns>
    Task WriteAsync(ChannelType channel, object sample, int domain, ISimulationUnit simulationUnit = null);

    /// <summary>
    /// 업데이트
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    /// <param name="simulationUnit"></param>
    /// <returns></returns>
    Task UpdateAsync(ChannelType channel, object sample, int domain, ISimulationUnit simulationUnit = null);

    /// <summary>
    /// 읽기
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    void Read(ITransport transport, object sample = null, int domain = 0);

    /// <summary>
    /// 데이터 처리
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    /// <param name="simulationUnit"></param>
    /// <returns></returns>
    Task HandleAsync(ITransport transport, object sample = null, int domain = 0, ISimulationUnit simulationUnit = null);

    /// <summary>
    /// 쓰기
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    /// <param name="simulationUnit"></param>
    /// <returns></returns>
    Task WriteAsync(ITransport transport, object sample, int domain, ISimulationUnit simulationUnit = null);

    /// <summary>
    /// 업데이트
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="sample"></param>
    /// <param name="domain"></param>
    /// <param name="simulationUnit"></param>
    /// <returns></returns>
    Task UpdateAsync(ITransport transport, object sample, int domain, ISimulationUnit simulationUnit = null);

    #endregion
}
