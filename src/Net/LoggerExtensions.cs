using Microsoft.Extensions.Logging;

namespace ElviLor.Enc.Net;

/// <summary>
/// ILogger 확장 메서드
/// </summary>
public static class LoggerExtensions
{
  /// <summary>
  /// 예외를 발생 위치와 메시지와 함께 Error 레벨로 기록합니다.
  /// </summary>
  public static void Error(this ILogger logger, string source, string message, Exception exception)
    => logger.LogError(exception, "[{Source}] {Message}", source, message);
}
