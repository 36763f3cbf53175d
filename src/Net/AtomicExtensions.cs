namespace ElviLor.Enc.Net;

public static class AtomicExtensions
{
  /// <summary>
  /// 원자적으로 값을 업데이트합니다. 기존 값과 새 값이 다른 경우에만 업데이트하고 true를 반환합니다.
  /// </summary>
  /// <param name="source">업데이트할 값</param>
  /// <param name="newValue">새로운 값</param>
  /// <returns>값이 변경되었으면 true, 이미 같은 값이면 false</returns>
  public static bool TryUpdateValue(this ref int source, int newValue)
  {
    // Exchange always stores newValue, even when it already matches; only the returned old value
    // shows whether anything changed.
    int oldValue = Interlocked.Exchange(ref source, newValue);
    return oldValue != newValue;
  }
}
