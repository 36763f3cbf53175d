using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElviLor.Enc.Common;

/// <summary>
/// 라이브러리 내부 로거 생성 팩토리입니다.
/// 호출 프로그램이 <see cref="Factory"/>를 지정하기 전까지는 NullLoggerFactory를 사용합니다.
/// </summary>
public static class DefaultLoggerFactory
{
  private static ILoggerFactory _factory = NullLoggerFactory.Instance;

  /// <summary>
  /// 로거 팩토리를 설정하거나 가져옵니다. <c>null</c>이면 NullLoggerFactory로 되돌립니다.
  /// </summary>
  public static ILoggerFactory Factory
  {
    get => Volatile.Read(ref _factory);
    // A null assignment falls back to the no-op factory, so CreateLogger never calls through null.
    // Volatile access lets other threads see the replacement.
    set => Volatile.Write(ref _factory, value ?? NullLoggerFactory.Instance);
  }

  /// <summary>
  /// 지정 카테고리 이름의 로거를 생성합니다.
  /// </summary>
  public static ILogger CreateLogger(string categoryName) => Factory.CreateLogger(categoryName);

  /// <summary>
  /// 지정 타입 이름을 카테고리로 하는 로거를 생성합니다.
  /// </summary>
  public static ILogger CreateLogger<T>() => Factory.CreateLogger<T>();
}
