namespace ElviLor.Enc.Net;

/// <summary>
/// 스케줄 작동 시점
/// </summary>
public readonly struct PreciseTimeSpan
{
}
