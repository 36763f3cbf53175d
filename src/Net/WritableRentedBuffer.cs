using System.Buffers;
using System.Runtime.CompilerServices;

namespace ElviLor.Enc.Net;

/// <summary>
/// ArrayPool에서 배열을 임대하여 사용하는 쓰기 가능한 바이트 스트림 버퍼 클래스입니다.
/// 이 버퍼는 .NET의 IBufferWriter<T> 인터페이스를 구현하여 직접적인 메모리 접근을 통해
/// 스트림 형태의 데이터를 효율적으로 처리합니다. 읽기/쓰기 경계는 IRentedBuffer에 정의된 인터페이스를 따릅니다.
/// Copy-On-Write 방식으로 안전한 데이터 공유를 제공하며,
/// 버퍼는 필요 시 자동으로 용량을 확장하는 기능을 제공합니다.
/// </summary>
public class WritableRentedBuffer<T> : AbstractRentedBuffer<T>, IWritableRentedBuffer<T>
{
  /// <summary>
  /// 버퍼 용량 확장 시 현재 Length를 곱하여 적용하는 기본 성장 비율.
  /// </summary>
  private const int DefaultGrowFactor = 2;
  
  /// <summary>
  /// 버퍼의 용량 자동 확장 기능 활성화 여부.
  /// </summary>
  private readonly bool _allowResize;

  /// <summary>
  /// 버퍼가 확장될 수 있는 최대 용량.
  /// </summary>
  private readonly int _maxCapacity;

  /// <summary>
  /// AsReadOnly()로 읽기 전용 뷰와 공유한 배열. 이 배열에 쓰기 전에만 복사(COW)합니다.
  /// </summary>
  private T[]? _sharedArray;

  /// <summary>
  /// 주어진 바이트 수만큼의 용량으로 쓰기 가능한 버퍼를 초기화합니다.
  /// 지정된 크기만큼의 배열을 풀에서 임대하여 버퍼 데이터를 저장합니다.
  /// </summary>
  /// <param name="capacity">초기 버퍼 용량(바이트 수).</param>
  /// <param name="allowResize">버퍼의 용량을 자동으로 확장할 수 있는지 여부입니다.
  /// false로 설정하면 버퍼의 용량이 증가하지 않으며, 더 많은 데이터를 쓰려고 하면 예외가 발생합니다.</param>
  /// <param name="maxCapacity">버퍼가 확장될 수 있는 최대 용량입니다. 이 값을 초과하여 확장을 시도하면 예외가 발생합니다.</param>
  public WritableRentedBuffer(int capacity, bool allowResize, int maxCapacity) : base(Math.Max(capacity, 1))
  {
    // The base rents at least one element, so a zero or negative capacity still yields a usable
    // buffer. maxCapacity is not compared with capacity here; it only bounds growth.
    _allowResize = allowResize;
    _maxCapacity = maxCapacity;
  }
  
  /// <summary>
  /// 버퍼의 현재 용량 내에 남은 쓰기 공간의 크기를 바이트 단위로 반환합니다.
  /// </summary>
  public int FreeCapacity => Capacity - WriterIndex;

  /// <summary>
  /// 버퍼의 현재 용량 내에 남은 쓰기 공간의 크기를 바이트 단위로 반환합니다.
  /// </summary>
  public int WritableBytes
  {
    get
    {
      ThrowIfDisposed();
      // Clamped so callers never see a negative count.
      return Math.Max(0, FreeCapacity);
    }
  }
  
  /// <summary>
  /// 버퍼의 마지막에 새 데이터를 추가할 수 있는지 여부를 반환합니다.
  /// 여유 공간이 있으면 쓰기가 가능하다고 판단합니다.
  /// </summary>
  public bool IsWritable => !IsDisposed && FreeCapacity > 0;

  /// <summary>
  /// 지정된 인덱스(Index) 위치의 요소(단일 값)에 접근(읽기)합니다.
  /// ReadOnlySequence의 Index 접근과 유사하지만 단일 요소를 반환합니다.
  /// </summary>
  /// <param name="index">접근할 요소의 인덱스입니다. ^ (관계 연산자)를 사용하면 끝에서부터 계산합니다.</param>
  /// <returns>지정된 인덱스의 요소입니다.</returns>
  /// <exception cref="ArgumentOutOfRangeException">인덱스가 버퍼 범위를 벗어난 경우 발생합니다.</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public new T this[Index index]
  {
    get => base[index];
    set
    {
      ThrowIfDisposed();
      ObjectDisposedException.ThrowIf(RentedArray == null, GetType().Name);
      // Positions count within the written data only. With Length 10, ^1 maps to 9, while ^0 or 10
      // throw.
      int position = index.IsFromEnd ? Length - index.Value : index.Value;
      if (position < 0 || position >= Length)
        throw new ArgumentOutOfRangeException(nameof(index));
      // Length never exceeds Capacity, so this call never grows the array. It only performs the
      // copy-on-write when the array is shared.
      EnsureCapacity(Length); // 읽기 전용 뷰와 공유 중이면 먼저 복사(COW)
      RentedArray[position] = value;
    }
  }

  /// <summary>
  /// 버퍼의 쓰기 위치(WriterIndex)를 지정된 값으로 설정합니다.
  /// </summary>
  /// <param name="writerIndex">새로운 쓰기 위치 값. ReaderIndex 이상 Capacity 이하여야 합니다.</param>
  /// <returns>쓰기 위치 변경 시도 결과, 성공하면 true.</returns>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public bool SetWriterIndex(int writerIndex)
  {
    ThrowIfDisposed();
    // A writer index behind the read offset or past the capacity is rejected by returning false
    // instead of throwing.
    if (writerIndex < Offset || writerIndex > Capacity)
      return false;
    Length = writerIndex;
    return true;
  }

  /// <summary>
  /// 데이터를 쓸 수 있는 부분을 Memory<T>로 반환합니다. 내부 버퍼 크기가 부족하면 확장될 수 있습니다.
  /// 이 Memory<T>에 데이터를 쓴 후에는 Advance() 메서드를 호출하여 실제 쓴 양을 버퍼에 알려야 합니다.
  /// 스레드 안전하지 않습니다.
  /// </summary>
  /// <param name="sizeHint">요청된 쓰기 용량의 힌트. 버퍼는 sizeHint보다 크거나 같은 공간을 반환하려고 시도합니다. 0이면 최소 1 이상의 공간을 확보합니다.</param>
  /// <returns>현재 버퍼에 기록 중인 데이터를 나타내는 Memory<T>.</returns>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  /// <remarks>이 메서드는 스레드 안전하지 않으며 스레드간 데이터 전송 시 다시 WrittenMemory로 읽어 사용해야합니다.</remarks>
  public System.Memory<T> GetMemory(int sizeHint = 0)
  {
    ThrowIfDisposed();
    if (sizeHint < 0)
      throw new ArgumentOutOfRangeException(nameof(sizeHint));
    // Long arithmetic keeps a huge sizeHint from overflowing int. A hint of 0 still reserves one
    // element, and the returned memory runs to the end of the array, so it may exceed the hint.
    EnsureCapacity((long)Length + Math.Max(sizeHint, 1));
    
    return RentedArray.AsMemory(Length);
  }

  /// <summary>
  /// 데이터를 쓸 수 있는 부분을 Span<T>으로 반환합니다. 내부 버퍼 크기가 부족하면 확장될 수 있습니다.
  /// 이 Span<T>에 데이터를 쓴 후에는 Advance() 메서드를 호출하여 실제 쓴 양을 버퍼에 알려야 합니다.
  /// 스레드 안전하지 않습니다.
  /// </summary>
  /// <param name="sizeHint">요청된 쓰기 용량의 힌트. 버퍼는 sizeHint보다 크거나 같은 공간을 반환하려고 시도합니다. 0이면 최소 1 이상의 공간을 확보합니다.</param>
  /// <returns>현재 버퍼에 기록 중인 데이터를 나타내는 Span<T>.</returns>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  /// <remarks>이 메서드는 스레드 안전하지 않으며 스레드간 데이터 전송 시 다시 WrittenSpan으로 읽어 사용해야합니다.</remarks>
  public System.Span<T> GetSpan(int sizeHint = 0)
  {
    ThrowIfDisposed();
    if (sizeHint < 0)
      throw new ArgumentOutOfRangeException(nameof(sizeHint));
    // Same rules as GetMemory.
    EnsureCapacity((long)Length + Math.Max(sizeHint, 1));
    
    return RentedArray.AsSpan(Length);
  }
  
  /// <summary>
  /// 버퍼의 ReaderIndex, WriterIndex를 초기화하고 참조 카운트가 1 이하일 때 사용한 길이만큼 내부 배열을 초기화(0 설정)합니다.
  /// </summary>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public void Reset()
  {
    ThrowIfDisposed();
    // The array is cleared only when no read-only view holds it, so data a view still reads is
    // never wiped.
    if (ReferenceCount <= 1)
      RentedArray.AsSpan(..Length).Clear();

    Offset = 0;
    Length = 0;
  }

  /// <summary>
  /// 지정된 데이터를 버퍼의 특정 위치(기본값: 처음 0)부터 덮어씁니다(Overwrite).
  /// 필요시 버퍼 용량을 자동 확장합니다.
  /// 스레드 안전하지 않습니다.
  /// </summary>
  /// <param name="data">덮어쓸 데이터.</param>
  /// <param name="destinationIndex">데이터를 쓰기 시작할 버퍼 내 위치.</param>
  /// <exception cref="ArgumentException">용량 확장이 불가능한 경우(allowResize=false).</exception>
  /// <exception cref="ArgumentOutOfRangeException">destinationIndex가 음수인 경우 발생합니다.</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public void Write(ReadOnlyMemory<T> data, int destinationIndex = 0)
  {
    ThrowIfDisposed();
    if (destinationIndex < 0)
      throw new ArgumentOutOfRangeException(nameof(destinationIndex), "Destination index cannot be negative.");

    // Long arithmetic guards destinationIndex + data.Length against overflow. Writing past Length
    // leaves the gap uncleared: with Length 4, two elements at index 10 give Length 12, and
    // positions 4 to 9 keep whatever the array held.
    EnsureCapacity((long)destinationIndex + data.Length);
    data.CopyTo(RentedArray.AsMemory(destinationIndex));
    // Length only grows. Overwriting inside the written data, e.g. 3 elements at index 2 with
    // Length 8, keeps Length 8.
    Length = Math.Max(Length, destinationIndex + data.Length);
    SetWriterIndex(Length);
  }

  /// <summary>
  /// 지정된 데이터를 현재 읽기 오프셋(ReaderIndex, 즉 Offset 필드) 위치에 덮어씁니다(Overwrite).
  /// 필요시 버퍼 용량을 자동 확장합니다. 이 메서드는 Offset 위치를 변경하지 않습니다.
  /// 스레드 안전하지 않습니다.
  /// </summary>
  /// <param name="data">Stream의 Read 패턴으로 쓸 데이터.</param>
  /// <exception cref="ArgumentException">용량 확장이 불가능한 경우(allowResize=false).</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public void WriteAtOffset(ReadOnlyMemory<T> data) => Write(data, Offset);

  /// <summary>
  /// 버퍼의 WriterIndex를 지정된 바이트 수만큼 앞으로 이동시켰습니다. 기록된 바이트 수를 버퍼에 알립니다.
  /// 이 메서드는 GetSpan() 또는 GetMemory()로 미리 확보한 공간을 초과할 수 없으며, 해제된 버퍼에는 사용할 수 없습니다.
  /// 내부적으로 용량 확인 및 WriterIndex 조정을 위해 SetWriterIndex() 메서드를 사용합니다.
  /// 스레드 안전하지 않습니다.
  /// </summary>
  /// <param name="count">WriterIndex를 이동시킬 요소 수.</param>
  /// <exception cref="ArgumentOutOfRangeException">count가 음수인 경우 발생합니다.</exception>
  /// <exception cref="InvalidOperationException">GetMemory/GetSpan으로 확보하지 않은 영역으로 Advance를 시도하는 경우 발생합니다.</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public override void Advance(int count)
  {
    ThrowIfDisposed();
    
    if (count < 0)
      throw new ArgumentOutOfRangeException(nameof(count), "Advance size must be positive.");
    
    // Widened to long so Length + count cannot wrap around.
    long newLength = Length + (long)count;
    if (newLength > Capacity)
      throw new InvalidOperationException("GetSpan/GetMemory로 확보하지 않은 영역은 Advance할 수 없습니다.");
    
    SetWriterIndex((int)newLength);
  }

  /// <summary>
  /// 이 쓰기 가능한 버퍼의 현재 상태(데이터 및 버퍼)를 공유하는 새로운 읽기 전용 버퍼(IReadOnlyRentedBuffer) 인스턴스를 생성하여 반환합니다.
  /// 원본 쓰기 가능 버퍼의 참조 카운트를 증가시켜 생성된 읽기 전용 버퍼의 생명주기 동안 유효함을 보장합니다.
  /// 버퍼가 해제된 후 호출하면 예외가 발생합니다.
  /// </summary>
  /// <returns>현재 버퍼와 데이터를 공유하는 읽기 전용 버퍼(IReadOnlyRentedBuffer) 인스턴스입니다.</returns>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public IReadOnlyRentedBuffer<T> AsReadOnly()
  {
    ThrowIfDisposed();
    // Remembered so the first later write copies the array before changing it, leaving the view's
    // data as it was.
    _sharedArray = RentedArray;
    return new ReadOnlyRentedBuffer<T>(this);
  }

  /// <summary>
  /// 버퍼의 현재 용량이 지정된 요구 용량을 충족하도록 버퍼 크기를 조정합니다 (필요 시 확장).
  /// 확장 시 새로운 배열을 ArrayPool에 임대하여 기존 내용을 복사하고, 참조 카운트가 1 이하일 때만 기존 배열을 풀에 반환합니다.
  /// 참조 카운트가 1보다 크고 현재 배열을 읽기 전용 뷰와 공유 중이면(COW) 용량이 충분해도 같은 크기의 새 배열에 한 번 복사합니다.
  /// 스레드 안전하지 않습니다.
  /// 이 메서드는 내부적으로 사용됩니다.
  /// </summary>
  /// <param name="requiredCapacity">필요한 최소 용량.</param>
  /// <exception cref="ArgumentException">용량 확장이 불가능한 경우(_allowResize=false).</exception>
  /// <exception cref="InvalidOperationException">필요한 용량이 최대 용량을 초과하는 경우.</exception>
  private void EnsureCapacity(long requiredCapacity)
  {
    // Returns early when the space suffices and either no view holds a reference or the array was
    // already copied away from the shared one. After one copy, writes go straight to the new
    // array.
    bool copyOnly = requiredCapacity <= Capacity;
    if (copyOnly && (ReferenceCount <= 1 || !ReferenceEquals(RentedArray, _sharedArray)))
      return;
    
    // These growth limits apply only when more space is needed. A same-size copy-on-write ignores
    // _allowResize and _maxCapacity.
    if (!copyOnly && !_allowResize)
      throw new ArgumentException("Requested size exceeds capacity and resizing is not allowed");
    
    if (!copyOnly && requiredCapacity > _maxCapacity)
      throw new InvalidOperationException($"Required capacity {requiredCapacity} exceeds maximum capacity {_maxCapacity}");
    
    // Doubles the size, but at least to the request and at most to _maxCapacity. Capacity 16 with
    // request 20 gives 32, and request 100 gives 100. With a maximum of 50, request 40 gives 50.
    int newCapacity = copyOnly ? Capacity : (int)Math.Min(Math.Max(Capacity * (long)DefaultGrowFactor, requiredCapacity), _maxCapacity);
    var existingArray = RentedArray;
    T[]? newArray = null;
    try
    {
      newArray = ArrayPoolAllocator<T>.Default.Rent(newCapacity);
      // Only [0, Length) is copied, so anything written beyond Length without Advance is lost.
      existingArray.AsSpan(..Length).CopyTo(newArray);
      // While a view still holds the old array, it is not returned to the pool here. On return,
      // arrays of a T that holds references are cleared, so the pool keeps no object references.
      RentedArray = newArray;

      // COW가 아닌 경우에만 기존 배열 반환
      if (ReferenceCount <= 1)
        ArrayPoolAllocator<T>.Default.Return(existingArray, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
    }
    catch
    {
      // Rent had succeeded but something else failed, return the new array
      if (newArray != null && newArray != RentedArray)
        ArrayPoolAllocator<T>.Default.Return(newArray, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
      throw;
    }
  }
  
  /// <summary>
  /// 버퍼 용량을 현재 Length와 동일하게 조정합니다. (EnsureCapacity(Length)와 유사하나 축소도 포함)
  /// </summary>
  /// <returns>용량이 변경되었으면 true, 그렇지 않으면 false</returns>
  public bool Shrink()
  {
    return ShrinkTo(Length);
  }

  /// <summary>
  /// 버퍼 용량을 지정된 크기로 조정합니다.
  /// </summary>
  /// <param name="newCapacity">새 용량</param>
  /// <returns>용량이 변경되었으면 true, 그렇지 않으면 false</returns>
  /// <exception cref="ArgumentOutOfRangeException">주어진 용량이 현재 Length보다 작거나 최대 용량을 초과하는 경우</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public bool ShrinkTo(int newCapacity)
  {
    ThrowIfDisposed();
    
    // ShrinkTo can also enlarge the array, up to _maxCapacity.
    if (newCapacity < Length)
      throw new ArgumentOutOfRangeException(nameof(newCapacity), "New capacity cannot be smaller than current data length");
    if (newCapacity > _maxCapacity)
      throw new ArgumentOutOfRangeException(nameof(newCapacity), "New capacity cannot exceed maximum capacity");

    // A fixed-size buffer never reallocates; it reports false without throwing.
    if (!_allowResize || newCapacity == Capacity)
      return false;
    
    var existingArray = RentedArray;
    T[]? newArray = null;
    try
    {
      newArray = ArrayPoolAllocator<T>.Default.Rent(newCapacity);
      existingArray.AsSpan(..Length).CopyTo(newArray);
      RentedArray = newArray;

      // COW가 아닌 경우에만 기존 배열 반환
      if (ReferenceCount <= 1)
        ArrayPoolAllocator<T>.Default.Return(existingArray, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
      
      return true;
    }
    catch
    {
      // Rent had succeeded but something else failed, return the new array
      if (newArray != null && newArray != RentedArray)
        ArrayPoolAllocator<T>.Default.Return(newArray, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
      // Any failure is reported as false rather than thrown.
      return false;
    }
  }
}
