using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// IRentedBuffer 인터페이스에서 제공하는 팩토리 메서드를 모아놓은 정적 클래스입니다.
/// 다양한 형태의 데이터로부터 읽기 전용 또는 쓰기 가능한 버퍼 인스턴스를 생성합니다.
/// 이 클래스를 통해 성능 최적화된 메모리 스트림 버퍼를 편리하게 생성할 수 있습니다.
/// </summary>
public static class RentedBuffer
{
  /// <summary>
  /// 기존 배열에서 읽기 전용 버퍼를 생성합니다.
  /// 배열의 모든 요소가 버퍼에 복사되어 초기값으로 설정됩니다.
  /// </summary>
  /// <typeparam name="T">버퍼의 요소 타입(예: 바이트)입니다.</typeparam>
  /// <param name="array">버퍼로 사용할 초기 배열 데이터입니다.</param>
  /// <returns>초기 데이터가 포함된 IReadOnlyRentedBuffer 인스턴스입니다.</returns>
  public static IReadOnlyRentedBuffer<T> Create<T>(T[] array)
  {
    // Only this overload checks for null, because an array is a reference; the memory and sequence
    // overloads take structs, whose default is simply empty.
    ArgumentNullException.ThrowIfNull(array);
    return new ReadOnlyRentedBuffer<T>(array);
  }

  /// <summary>
  /// 지정된 길이로 쓰기 가능한 버퍼를 생성합니다.
  /// </summary>
  /// <typeparam name="T">버퍼의 요소 타입(예: 바이트)입니다.</typeparam>
  /// <param name="length">생성할 버퍼의 초기 길이(바이트 수)입니다.
  /// 이 길이에 따라 기본 크기가 결정되지만, 필요시 자동으로 확장됩니다.</param>
  /// <param name="allowResize">버퍼의 용량을 자동으로 확장할 수 있는지 여부입니다.
  /// false로 설정하면 버퍼의 용량이 증가하지 않으며, 더 많은 데이터를 쓰려고 하면 예외가 발생합니다.</param>
  /// <returns>지정된 길이로 초기화된 IWritableRentedBuffer 인스턴스입니다.</returns>
  public static IWritableRentedBuffer<T> Create<T>(int length, bool allowResize = false)
  {
    // Every call builds a new writable buffer; callers choose only length and allowResize, and the
    // third constructor argument is always int.MaxValue here.
    return new WritableRentedBuffer<T>(length, allowResize, int.MaxValue);
  }

  /// <summary>
  /// 읽기 전용 메모리(ReadOnlyMemory)에서 읽기 전용 버퍼(IReadOnlyRentedBuffer)를 생성합니다.
  /// 주어진 아이템들이 버퍼에 복사됩니다.
  /// </summary>
  /// <typeparam name="T">버퍼의 요소 타입(예: 바이트)입니다.</typeparam>
  /// <param name="memory">버퍼를 초기화하는 데 사용할 데이터의 ReadOnlyMemory입니다.
  /// 이 데이터는 버퍼 내부에 복사되어 저장되므로 소스 메모리와 독립적으로 관리됩니다.</param>
  /// <returns>제공된 데이터로 초기화된 IReadOnlyRentedBuffer 인스턴스입니다.</returns>
  public static IReadOnlyRentedBuffer<T> Create<T>(ReadOnlyMemory<T> memory)
  {
    return new ReadOnlyRentedBuffer<T>(memory);
  }

  /// <summary>
  /// Takes data that may span several segments, which the ReadOnlyMemory overload cannot accept as
  /// one contiguous block.
  /// </summary>
  public static IReadOnlyRentedBuffer<T> Create<T>(ReadOnlySequence<T> sequence)
  {
    return new ReadOnlyRentedBuffer<T>(sequence);
  }
  
  /// <summary>
  /// 비어 있는 (읽을 수 있는 데이터가 없는) 공유 읽기 전용 버퍼(IReadOnlyRentedBuffer) 인스턴스입니다.
  /// Singleton 패턴이며, Release 시에도 해제되지 않습니다 (IsSingleton = true).
  /// </summary>
  public static readonly IReadOnlyRentedBuffer<byte> Empty = ReadOnlyRentedBuffer<byte>.Empty;
}
