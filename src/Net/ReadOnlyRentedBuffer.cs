using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// 배열 임대 기반의 최적화된 읽기 전용 버퍼 스트림 클래스.
/// Copy-On-Write 방식으로 안전한 데이터 공유를 제공합니다.
/// </summary>
public class ReadOnlyRentedBuffer<T> : AbstractRentedBuffer<T>
{
  /// <summary>
  /// 비어 있는 (씽글톤) 읽기 전용 버퍼 인스턴스입니다. 초기화 시 생성됩니다.
  /// </summary>
  public static readonly ReadOnlyRentedBuffer<T> Empty = new(Array.Empty<T>(), true);

  // WritableRentedBuffer로부터 데이터를 공유받았을 때 원본 참조 유지용
  private AbstractRentedBuffer<T>? _retainedSource;

  // 비어 있는 버퍼 생성자
  private ReadOnlyRentedBuffer(T[] array, bool isSingleton) : base(array, array.Length, isSingleton)
  {
  }
  
  /// <summary>
  /// 지정된 ReadOnlySpan<T>에서 읽기 전용 버퍼를 초기화합니다.
  /// 데이터는 내부 배열으로 복사됩니다.
  /// </summary>
  /// <param name="other">복사할 데이터가 포함된 ReadOnlySpan<T>.</param>
  /// <exception cref="ObjectDisposedException">참조 카운트가 0 이하일 때(생성자는 항상 1 이상으로 시작) 발생하지 않음. 내부 로직 오류 시 가능.</exception>
  public ReadOnlyRentedBuffer(ReadOnlySpan<T> other) : base(other.Length)
  { 
    if (other.Length > 0)
      other.CopyTo(RentedArray);
    
    // The rented array can be longer than requested, so Length, not the array size, marks the
    // copied data.
    Length = other.Length;
  }

  /// <summary>
  /// 지정된 배열의 전체 내용으로 읽기 전용 버퍼를 초기화합니다.
  /// 배열의 데이터는 내부 버퍼로 복사됩니다.
  /// </summary>
  /// <param name="array">복사할 요소가 포함된 소스 배열.</param>
  /// <exception cref="ArgumentNullException">array가 null인 경우.</exception>
  public ReadOnlyRentedBuffer(T[] array) : this(array.AsSpan())
  {
  }

  /// <summary>
  /// 지정된 ReadOnlyMemory<T>에서 읽기 전용 버퍼를 초기화합니다.
  /// 데이터는 내부 배열으로 복사됩니다.
  /// </summary>
  /// <param name="memory">복사할 데이터가 포함된 ReadOnlyMemory<T>.</param>
  /// <exception cref="ObjectDisposedException">참조 카운트가 0 이하일 때(생성자는 항상 1 이상으로 시작) 발생하지 않음. 내부 로직 오류 시 가능.</exception>
  public ReadOnlyRentedBuffer(ReadOnlyMemory<T> memory) : this(memory.Span)
  {
  }

  /// <summary>
  /// 지정된 ReadOnlySequence<T>에서 읽기 전용 버퍼를 초기화합니다.
  /// 데이터는 내부 배열으로 복사됩니다.
  /// </summary>
  /// <param name="sequence">복사할 데이터가 포함된 ReadOnlySequence<T>.</param>
  public ReadOnlyRentedBuffer(ReadOnlySequence<T> sequence) : base(checked((int)sequence.Length))
  {
    if (sequence.Length > 0)
      sequence.CopyTo(RentedArray);

    // The checked cast in the base constructor throws OverflowException above int.MaxValue
    // elements, so this cast stays in range.
    Length = (int)sequence.Length;
  }

  /// <summary>
  /// WritableRentedBuffer 인스턴스로부터 읽기 전용 버퍼를 생성합니다.
  /// Copy-On-Write를 위해 원본 버퍼의 배열과 참조 카운트를 공유하며,
  /// 원본 버퍼의 참조 카운트를 Retain()하여 유지합니다.
  /// </summary>
  /// <param name="source">AsReadOnly() 또는 암시적 변환을 통해 호출된 원본 쓰기 가능 버퍼.</param>
  /// <exception cref="ArgumentNullException">source가 null인 경우.</exception>
  /// <exception cref="ObjectDisposedException">이미 해제된 source 버퍼로 호출 시도 시 발생.</exception>
  internal ReadOnlyRentedBuffer(WritableRentedBuffer<T> source)
    : base(source.RentedArray!, source.Length)
  {
    // The view keeps the writer's read position and reads the writer's array directly, without
    // copying.
    Offset = source.Offset;
    // Retain keeps the source and its array out of the pool until this view is disposed. It also
    // lifts the source's ReferenceCount above 1, which makes the writer copy its array before its
    // next write.
    source.Retain();
    _retainedSource = source;
  }

  /// <summary>
  /// 관리되는 리소스를 해제합니다 (base 호출 후, 소스 버퍼의 Release 호출).
  /// 원본 버퍼에 대한 참조를 해제하여 원본 버퍼의 수명을 적절하게 관리합니다.
  /// </summary>
  protected override void DisposeManagedResources()
  {
    base.DisposeManagedResources();

    // 이 버퍼가 유지하던 원본(source) 버퍼의 참조를 해제 (Interlocked 사용으로 스레드 안전하게)
    var source = Interlocked.Exchange(ref _retainedSource, null!);
    // The exchange hands the source to one caller only, so Release runs at most once even under
    // concurrent disposal. Buffers built from copied data have no source.
    source?.Release();
  }

  /// <summary>
  /// 버퍼의 읽기 위치(ReaderIndex)를 지정된 크기만큼 앞으로 이동시킵니다.
  /// </summary>
  /// <param name="count">읽기 위치를 이동시킬 바이트(T)의 양.</param>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다.</exception>
  /// <exception cref="ArgumentOutOfRangeException">count가 음수이거나, 현재 위치에서 사용 가능한 용량을 초과하는 경우 발생합니다.</exception>
  public override void Advance(int count)
  {
    ThrowIfDisposed();
    
    if (count < 0)
      throw new ArgumentOutOfRangeException(nameof(count), "Advance size must be positive.");
    // This check comes first, so even Advance(0) throws once Offset has reached Capacity.
    if (Offset >= Capacity)
      throw new InvalidOperationException("Buffer is at the end.");
    if (count > ReadableBytes)
      throw new ArgumentOutOfRangeException(nameof(count), $"Cannot advance beyond readable bytes. Available: {ReadableBytes}, Requested: {count}");
    if (count > Capacity - Offset)
      throw new InvalidOperationException("Advancing would cause integer overflow.");

    int newOffset = Offset + count;
    if (newOffset > Capacity)
      newOffset = Capacity;
    
    Offset = newOffset;
  }

  /// <summary>
  /// ReadOnlyRentedBuffer 인스턴스를 ReadOnlyMemory<T>으로의 암시적 변환을 지원합니다.
  /// </summary>
  /// <param name="buffer">변환할 원본 버퍼 인스턴스.</param>
  /// <exception cref="ArgumentNullException">buffer가 null인 경우.</exception>
  /// <exception cref="ObjectDisposedException">버퍼가 이미 해제된 경우 발생합니다. (WrittenMemory 속성 접근 시)</exception>
  public static implicit operator ReadOnlyMemory<T>(ReadOnlyRentedBuffer<T> buffer) => buffer.WrittenMemory;
}
