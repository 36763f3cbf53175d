namespace ElviLor.Enc.Net;

/// <summary>
/// 모니터링 유닛 인터페이스
/// </summary>
public interface IMonitoringUnit : IDisposable
{
    /// <summary>
    /// 이벤트 관찰 가능 시퀀스
    /// </summary>
    IObservable<IMonitoringEvent> Events { get; }

    /// <summary>
    /// 메시지 관찰 가능 시퀀스
    /// </summary>
    IObservable<IMonitoringMessage> Messages { get; }

    /// <summary>
    /// 통계 관찰 가능 시퀀스
    /// </summary>
    IObservable<List<IMonitoringStats>> Stats { get; }

    /// <summary>
    /// S/W Code
    /// </summary>
    int SWCode { get; }

    /// <summary>
    /// 싱크 갱신
    /// </summary>
    /// <param name="pubSub"></param>
    /// <param name="timeOffset"></param>
    /// <param name="channel"></param>
    /// <param name="domain"></param>
    /// <param name="sample"></param>
    void Update(PubSubType pubSub, DateTimeOffset timeOffset, ChannelType channel, int domain, object sample);

    /// <summary>
    /// 싱크 갱신
    /// </summary>
    /// <param name="sample"></param>
    void Update(IMonitoringSample sample);

    /// <summary>
    /// 통계 초기화
    /// </summary>
    void ClearStats();

    /// <summary>
    /// S/W Code 변경
    /// </summary>
    /// <param name="swCode"></param>
    /// <returns></returns>
    IMonitoringUnit ChangeSWCode(int swCode);

    /// <summary>
    /// 지정 타입에 대한 규칙 추가
    /// </summary>
    /// <param name="type"></param>
    /// <param name="rule"></param>
    /// <returns></returns>
    IMonitoringUnit AddRule(Type type, IMonitoringRule rule);

    /// <summary>
    /// 지정 타입에 대한 규칙 제거
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    IMonitoringUnit RemoveRule(Type type);

    /// <summary>
    /// 모니터링 결과에 대한 로깅 설정
    /// </summary>
    /// <param name="logging"></param>
    /// <returns></returns>
    IMonitoringUnit SetLogging(Action<IMonitoringStats> logging);

    /// <summary>
    /// 주기 팩토리 설정
    /// </summary>
    /// <param name="factory"></param>
    /// <returns></returns>
    IMonitoringUnit SetPeriodFactory(Func<Type, TimeSpan> factory);
}
