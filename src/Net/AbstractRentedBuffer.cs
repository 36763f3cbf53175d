using System.Buffers;
using System.Runtime.CompilerServices;
using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net;

/// <summary>
/// IRentedBuffer 인터페이스의 기본 구현을 제공하는 추상 클래스.
/// 배열 임대, 참조 카운팅, 스레드 안전성(조건부) 등의 공통 로직을 처리합니다.
/// </summary>
public abstract class AbstractRentedBuffer<T> : DisposableBase, IReadOnlyRentedBuffer<T>
{
  /// <summary>
  /// 버퍼 데이터를 저장하는 내부 배열. 임대된 경우 ArrayPool에서 가져옵니다.
  /// </summary>
  private T[] _array;

  /// <summary>
  /// 유효 데이터의 길이 (쓰기 인덱스와 동일).
  /// </summary>
  private int _length;
    
  /// <summary>
  /// 유효 데이터의 시작 오프셋 (읽기 인덱스와 동일).
  /// </summary>
  private int _offset;
    
  /// <summary>
  /// 이 버퍼 인스턴스가 ArrayPool에서 임대한 것인지를 나타냅니다.
  /// </summary>
  private readonly bool _isPooled;
    
  /// <summary>씽글톤 인스턴스 여부</summary>
  private readonly bool _isSingleton;

  /// <summary>
  /// 내부 참조 카운트.
  /// 1: 생성 시점, Retain() 호출 시 증가, Release() 호출 시 감소.
  /// 0: 해제됨. 씽글톤 버퍼의 경우 int.MaxValue로 고정.
  /// </summary>
  private int _referenceCount = 1;
    
  /// <summary>이 버퍼가 싱글턴 인스턴스인지 여부를 내부적으로 확인합니다.</summary>
  internal bool IsSingleton => _isSingleton;

  /// <summary>
  /// 현재 유효 데이터의 길이입니다.
  /// 쓰기 작업 시 Advance() 메서드 호출로 증가합니다.
  /// </summary>
  internal int Length { get => _length; set => _length = value; }
    
  /// <summary>
  /// 유효 데이터의 시작점(오프셋)입니다.
  /// 읽기 작업 시 SetReaderIndex() 메서드 호출로 설정됩니다.
  /// </summary>
  internal int Offset { get => _offset; set => _offset = value; }

  /// <summary>
  /// 버퍼 데이터를 저장하는 내부 배열입니다.
  /// </summary>
  internal T[] RentedArray { get => _array; set => _array = value; }
    
  /// <summary>
  /// 버퍼를 생성자 파라미터 capacity 만큼의 용량으로 초기화하고 참조 카운트를 1로 설정합니다.
  /// capacity 만큼의 용량을 가진 배열을 풀에서 임대하여 버퍼 데이터를 저장합니다.
  /// </summary>
  /// <param name="capacity">초기 버퍼 용량(바이트 수).</param>
  protected AbstractRentedBuffer(int capacity)
  {
    // Negative capacity is rejected before anything is rented; zero is allowed.
    if (capacity < 0)
      throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity cannot be negative.");
    
    // Zero is raised to one, so even an empty pooled buffer rents an array.
    _array = ArrayPoolAllocator<T>.Default.Rent(Math.Max(capacity, 1));
    _isPooled = true;
  }

  /// <summary>
  /// 주어진 배열과 길이로 버퍼를 초기화합니다. (내부/파생 클래스용)
  /// 이 버퍼는 ArrayPool에서 임대된 것이 아님을 표시합니다.
  /// </summary>
  /// <param name="array">버퍼 데이터로 사용될 배열.</param>
  /// <param name="length">버퍼의 유효 길이 (쓰기 인덱스).</param>
  protected AbstractRentedBuffer(T[] array, int length)
  {
    // The caller keeps ownership of this array, and it is never returned to the pool. length
    // should not exceed array.Length, since the Written accessors slice with it.
    _array = array;
    Length = length;
    _isPooled = false; // 전달받은 배열은 풀 소유가 아님
  }
  
  /// <summary>
  /// 주어진 배열과 길이로 버퍼를 초기화합니다. (내부/파생 클래스용)
  /// 이 버퍼는 ArrayPool에서 임대된 것이 아님을 표시합니다.
  /// </summary>
  /// <param name="array">버퍼 데이터로 사용될 배열.</param>
  /// <param name="length">버퍼의 유효 길이 (쓰기 인덱스).</param>
  /// <param name="isSingleton">버퍼의 싱글턴 여부</param>
  private protected AbstractRentedBuffer(T[] array, int length, bool isSingleton)
  {
    _array = array;
    Length = length;
    _isPooled = false; // 전달받은 배열은 풀 소유가 아님
    // A singleton ignores Retain and Release, reports int.MaxValue as its count and is never
    // disposed through them.
    _isSingleton = isSingleton;
  }

  /// <summary>
  /// 버퍼 Advance/SetWriterIndex의 구체적인 구현을 위해 파생 클래스에 구현을 강제합니다.
  /// </summary>
  public abstract void Advance(int count);

  public int ReferenceCount => _isSingleton ? int.MaxValue : !IsDisposed ? Volatile.Read(ref _referenceCount) : 0;

  /// <summary>
  /// 버퍼의 참조 카운트를 원자적으로 1 증가시킵니다 (씽글톤 제외).
  /// </summary>
  /// <returns>증가된 후의 버퍼의 참조 카운트 (씽글톤의 경우 Int.MaxValue).</returns>
  /// <exception cref="ObjectDisposedException">이미 해제된 버퍼에 대해 호출된 경우 발생합니다.</exception>
  public int Retain()
  {
    if (_isSingleton)
      return int.MaxValue;
    
    // This is a fast check only; the loop below still catches a count that reaches zero meanwhile.
    ThrowIfDisposed();
    
    int currentCount, newCount;
    do
    {
      // This is compare-and-swap instead of Interlocked.Increment, so a count already at zero is
      // never raised again. With count 1, a concurrent Release to 0 followed by a plain increment
      // would revive a disposed buffer.
      currentCount = Volatile.Read(ref _referenceCount);
      if (currentCount <= 0)
        throw new ObjectDisposedException(GetType().Name, "이미 해제된 버퍼의 참조 카운트를 증가시킬 수 없습니다.");
      newCount = currentCount + 1;
    }
    while (Interlocked.CompareExchange(ref _referenceCount, newCount, currentCount) != currentCount);

    return newCount;
  }

  /// <summary>
  /// 버퍼의 참조 카운트를 원자적으로 1 감소시킵니다 (씽글톤 제외).
  /// 카운트가 0이 되면 버퍼 리소스 할당을 해제하고 ArrayPool로 반환합니다 (DisposeUnmanagedResources 호출).
  /// </summary>
  /// <returns>버퍼 리소스가 완전히 해제되면 true, 아직 참조가 남아 있으면 false.</returns>
  public bool Release()
  {
    if (_isSingleton)
      return false; // 씽글톤은 해제하지 않음

    // Interlocked.Decrement는 감소된 후의 값을 반환합니다.
    int newCount = Interlocked.Decrement(ref _referenceCount);

    if (newCount > 0) 
      return false; // 아직 참조 남음
    
    // More releases than retains: the count is put back to 0 and false is returned, so cleanup is
    // not run again. Later Retain calls then throw.
    if (newCount < 0) 
    {
      // 음수는 비정상 상태. 0으로 리셋하고 해제하지 않음.
      Interlocked.Exchange(ref _referenceCount, 0);
      return false;
    }
        
    // 카운트가 0이면 리소스 해제 진행
    base.Dispose();
    // Only the call that moved the count from 1 to 0 gets here. base.Dispose is used because this
    // class's Dispose calls Release and would decrement a second time.
    return true; // 리소스 해제 완료
  }

  /// <summary>
  /// 버퍼를 해제합니다. 참조 카운트를 1 감소시킵니다 (Release 호출과 동일).
  /// 카운트가 0이 되면 실제 리소스가 해제됩니다.
  /// </summary>
  public override void Dispose()
  {
    // 씽글톤의 경우 Release가 아무것도 하지 않지만, 참조 카운트는 유지됨.
    Release();
  }

  /// <summary>
  /// 버퍼를 비동기적으로 해제합니다.
  /// </summary>
  public override ValueTask DisposeAsync()
  {
    Release();
    return ValueTask.CompletedTask;
  }
  
  /// <summary>
  /// 사용한 배열 길이만큼 버퍼 배열 자원에 연결된 내부 배열을 풀로 반환합니다.
  /// _isPooled 플래그로 풀에서 임대된 배열만 반환합니다.
  /// </summary>
  protected override void DisposeManagedResources()
  {
    // Exchange detaches the array once, so a second pass finds null, and afterwards Capacity is 0.
    // Arrays passed in from outside are never returned to the pool.
    var array = Interlocked.Exchange(ref _array, null!); 
    if (array != null && _isPooled)
      ArrayPoolAllocator<T>.Default.Return(array, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
  }

  bool IRentedBuffer<T>.IsDisposed => IsDisposed;

  /// <summary>
  /// 버퍼의 총 용량(아직 해제되지 않은 경우)입니다.
  /// </summary>
  public int Capacity => _array?.Length ?? 0;

  /// <summary>
  /// 현재 읽기 시작 위치를 반환합니다.
  /// </summary>
  public int ReaderIndex => Offset;
    
  /// <summary>
  /// 현재 쓰여진 데이터의 끝 위치를 반환합니다.
  /// </summary>
  public int WriterIndex => Length;

  /// <summary>
  /// 버퍼의 끝(+1)을 가리키고 읽을 수 있는 데이터가 없는지 여부를 반환합니다.
  /// ReaderIndex >= WriterIndex로 판단합니다.
  /// </summary>
  public bool IsEndOfBuffer => Offset >= Length;

  /// <summary>
  /// 읽을 수 있는 바이트 수를 반환합니다.
  /// </summary>
  public int ReadableBytes => WriterIndex - ReaderIndex;

  /// <summary>
  /// 버퍼에 읽을 수 있는 데이터가 있는지 여부를 반환합니다.
  /// </summary>
  public bool IsReadable => ReadableBytes > 0;

  /// <summary>
  /// 유효 데이터를 포함하는 읽기 전용 메모리를 반환합니다.
  /// </summary>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public ReadOnlyMemory<T> WrittenMemory
  {
    get
    {
      ThrowIfDisposed();
      // A null array is reported as disposed too. The memory starts at 0, not ReaderIndex, so
      // already-read items are included.
      if (_array != null)
        return _array.AsMemory(0, Length);
      throw new ObjectDisposedException(GetType().Name);
    }
  }

  /// <summary>
  /// 유효 데이터를 포함하는 읽기 전용 Span을 반환합니다.
  /// </summary>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public ReadOnlySpan<T> WrittenSpan
  {
    get
    {
      ThrowIfDisposed();
      if (_array != null)
        return _array.AsSpan(0, Length);
      throw new ObjectDisposedException(GetType().Name);
    }
  }

  /// <summary>
  /// 지정된 범위(Range)의 데이터를 포함하는 ReadOnlySequence<T>를 반환합니다.
  /// </summary>
  /// <param name="range">조회할 시퀀스의 범위입니다.</param>
  /// <returns>지정된 범위의 읽기 전용 시퀀스입니다.</returns>
  /// <exception cref="ArgumentOutOfRangeException">범위가 유효하지 않거나 버퍼 길이를 벗어난 경우 발생합니다.</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public ReadOnlySequence<T> this[Range range]
  {
    get
    {
      (int start, int length) = range.GetOffsetAndLength(Length);

      // Positions are relative to 0 and Length, not ReaderIndex: 2..^1 on Length 10 gives start 2
      // and length 7. Disposal is checked inside ReadOnlySequence.
      if (start >= 0 && length >= 0 && start + length <= Length)
        return ReadOnlySequence.Slice(start, length);
        
      throw new ArgumentOutOfRangeException(nameof(range), "지정된 범위가 버퍼의 유효한 범위를 벗어났습니다.");
    }
  }

  /// <summary>
  /// 유효 데이터를 포함하는 단일 세그먼트 ReadOnlySequence<T>를 반환합니다.
  /// </summary>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public ReadOnlySequence<T> ReadOnlySequence
  {
    get
    {
      ThrowIfDisposed();
      if (_array != null)
        return new ReadOnlySequence<T>(_array, 0, Length);
      throw new ObjectDisposedException(GetType().Name);
    }
  }

  /// <summary>
  /// 유효 데이터를 포함하는 ArraySegment<T>를 반환합니다. (내부용)
  /// </summary>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public ArraySegment<T> ArraySegment
  {
    get
    {
      ThrowIfDisposed();
      if (_array != null)
        return new ArraySegment<T>(_array, 0, Length);
      throw new ObjectDisposedException(GetType().Name);
    }
  }

  /// <summary>
  /// 지정된 인덱스(Index) 위치의 요소(단일 값)에 접근(읽기)합니다.
  /// ReadOnlySequence의 Index 접근과 유사하지만 단일 요소를 반환합니다.
  /// </summary>
  /// <param name="index">접근할 요소의 인덱스입니다. ^ (관계 연산자)를 사용하면 끝에서부터 계산합니다.</param>
  /// <returns>지정된 인덱스의 요소입니다.</returns>
  /// <exception cref="ArgumentOutOfRangeException">인덱스가 버퍼 범위를 벗어난 경우 발생합니다.</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public virtual T this[Index index]
  {
    get
    {
      ThrowIfDisposed();
      ObjectDisposedException.ThrowIf(_array == null, GetType().Name);
      // ^n counts back from Length: ^1 on Length 10 gives 9, while ^0 gives 10 and is rejected
      // below.
      int start = index.IsFromEnd ? Length - index.Value : index.Value;
      if (start < 0 || start >= Length)
        throw new ArgumentOutOfRangeException(nameof(index));

      return _array[start];
    }
  }
  
  /// <summary>
  /// 버퍼의 읽기 위치(ReaderIndex)를 지정된 값으로 설정합니다.
  /// </summary>
  /// <param name="readerIndex">새로운 읽기 위치 값. 0 이상 WriterIndex 이하여야 합니다.</param>
  /// <returns>읽기 위치 변경에 성공하면 true.</returns>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  public virtual bool SetReaderIndex(int readerIndex)
  {
    ThrowIfDisposed();
      
    // A readerIndex equal to WriterIndex is allowed and leaves nothing readable. Out-of-range
    // values return false without changing Offset.
    if (readerIndex < 0 || readerIndex > WriterIndex)
      return false;
    
    Offset = readerIndex;
    return true;
  }
}
