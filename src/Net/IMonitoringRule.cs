namespace ElviLor.Enc.Net;

/// <summary>
/// 모니터링 유효성 체크 규칙
/// </summary>
public interface IMonitoringRule
{
    /// <summary>
    /// 유효성 검사
    /// </summary>
    /// <param name="sample"></param>
    /// <returns></returns>
    IValidationResult Validate(IMonitoringSample sample);
}
