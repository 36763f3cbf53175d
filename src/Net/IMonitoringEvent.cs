namespace ElviLor.Enc.Net;

/// <summary>
/// 이벤트 인터페이스
/// </summary>
public interface IMonitoringEvent
{
    /// <summary>
    /// Time the event occurred, carried with its UTC offset.
    /// </summary>
    DateTimeOffset TimeOffset { get; }

    string EventName { get; }
}
