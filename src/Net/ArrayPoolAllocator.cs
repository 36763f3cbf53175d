using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// 특정 타입 T에 대한 배열 풀 할당자 클래스.
/// .NET의 ArrayPool(Shared)를 사용하여 성능을 최적화합니다.
/// 내부적으로 배열 길이에 따라 다른 풀(TinyPool, SmallPool, SharedPool, LargePool)을 사용합니다.
/// </summary>
/// <typeparam name="T">할당할 배열의 요소 타입.</typeparam>
public class ArrayPoolAllocator<T>
{
  /// <summary>
  /// ArrayPoolAllocator의 기본 인스턴스.
  /// </summary>
  public static readonly ArrayPoolAllocator<T> Default = new ();

  public static readonly T[] Empty = Array.Empty<T>();
  
  /// <summary>
  /// 16 이하의 작은 배열을 할당하기 위한 풀.
  /// </summary>
  private static readonly ArrayPool<T> TinyPool = ArrayPool<T>.Create(TinyPoolMaxLength, TinyPoolMaxArraysPerBucket);
    
  /// <summary>
  /// 128 이하의 중간 크기 배열을 할당하기 위한 풀.
  /// </summary>
  private static readonly ArrayPool<T> SmallPool = ArrayPool<T>.Create(SmallPoolMaxLength, SmallPoolMaxArraysPerBucket);
    
  /// <summary>
  /// 16MB 이하의 큰 배열을 할당하기 위한 공유 풀.
  /// </summary>
  private static readonly ArrayPool<T> SharedPool = ArrayPool<T>.Shared;
    
  /// <summary>
  /// 16MB 초과의 매우 큰 배열을 할당하기 위한 풀.
  /// </summary>
  private static readonly ArrayPool<T> LargePool = ArrayPool<T>.Create(int.MaxValue, LargePoolMaxArraysPerBucket);

  /// <summary>
  /// TinyPool에서 지원하는 최대 배열 길이.
  /// </summary>
  private const int TinyPoolMaxLength = 16;
    
  /// <summary>
  /// SmallPool에서 지원하는 최대 배열 길이.
  /// </summary>
  private const int SmallPoolMaxLength = 128;
    
  /// <summary>
  /// SharedPool에서 지원하는 최대 배열 길이 (16MB).
  /// </summary>
  private const int SharedPoolMaxLength = 16 * 1024 * 1024;

  /// <summary>
  /// TinyPool의 버킷당 최대 배열 수.
  /// </summary>
  private const int TinyPoolMaxArraysPerBucket = 200;
    
  /// <summary>
  /// SmallPool의 버킷당 최대 배열 수.
  /// </summary>
  private const int SmallPoolMaxArraysPerBucket = 100;
    
  /// <summary>
  /// LargePool의 버킷당 최대 배열 수.
  /// </summary>
  private const int LargePoolMaxArraysPerBucket = 10;

  /// <summary>
  /// 주어진 길이에 맞는 배열을 풀에서 임대합니다.
  /// </summary>
  /// <param name="length">필요한 배열의 최소 길이.</param>
  /// <returns>임대된 배열. 길이가 0이면 Array.Empty<T>()를 반환합니다.</returns>
  public T[] Rent(int length)
  {
    // Only negative lengths are rejected, because zero is handled below.
    if (length < 0)
      throw new ArgumentOutOfRangeException(nameof(length), "Length must be positive");

    // Zero never touches a pool. Every caller gets the same shared empty array, and Return ignores
    // it.
    if (length == 0)
      return Empty;

    // 배열 길이에 따라 적절한 풀을 선택하여 임대합니다.
    if (length <= TinyPoolMaxLength)
      return TinyPool.Rent(length);
        
    // The returned array can be longer than length, so callers must track the length they asked
    // for. For example, a request for 17 gets a 32-element array.
    if (length <= SmallPoolMaxLength)
      return SmallPool.Rent(length);
        
    if (length <= SharedPoolMaxLength)
      return SharedPool.Rent(length);
        
    return LargePool.Rent(length);
  }

  /// <summary>
  /// 임대했던 배열을 풀에 반납합니다.
  /// </summary>
  /// <param name="array">반납할 배열.</param>
  /// <param name="clearArray">배열 내용을 반납 전에 초기화할지 여부.</param>
  public void Return(T[] array, bool clearArray)
  {
    ArgumentNullException.ThrowIfNull(array);
      
    // 빈 배열이거나 Empty 상수인 경우 반납하지 않음.
    if (array.Length == 0 || ReferenceEquals(array, Empty))
      return;

    // Return routes by the array's actual length. Pools round up to a bucket size, which keeps a
    // rented array in its band (17 → 32, still ≤ 128), so it goes back to the pool that issued it.
    // A pool made by ArrayPool.Create throws ArgumentException for a length that is not one of its
    // bucket sizes, and such arrays are dropped.
    try
    {
      // 배열의 원래 길이에 따라 적절한 풀에 반납합니다.
      if (array.Length <= TinyPoolMaxLength)
      {
        TinyPool.Return(array, clearArray);
      }
      else if (array.Length <= SmallPoolMaxLength)
      {
        SmallPool.Return(array, clearArray);
      }
      else if (array.Length <= SharedPoolMaxLength)
      {
        SharedPool.Return(array, clearArray);
      }
      else
      {
        LargePool.Return(array, clearArray);
      }
    }
    catch (ArgumentException)
    {
      // Ignore invalid array errors
    }
  }
}
