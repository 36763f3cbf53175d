namespace ElviLor.Enc.Net;

/// <summary>
/// 유효성 검사 결과
/// </summary>
public interface IValidationResult
{
}
