namespace ElviLor.Enc.Net;

/// <summary>
/// 임대 버퍼 인터페이스
/// </summary>
/// <typeparam name="T"></typeparam>
public interface IRentedBuffer<T> : IReferenceCounted, IAsyncDisposable
{
    /// <summary>
    /// 버퍼 용량
    /// </summary>
    int Capacity { get; }
    
    /// <summary>
    /// Reader and writer positions are separate; ReaderIndex moves via SetReaderIndex, writing
    /// moves via Advance.
    /// </summary>
    int ReaderIndex { get; }
    
    int WriterIndex { get; }

    /// <summary>
    /// 소진 여부
    /// </summary>
    bool IsDisposed { get; }
    
    /// <summary>
    /// Returns whether the new reader index was accepted.
    /// </summary>
    bool SetReaderIndex(int readerIndex);

    /// <summary>
    /// 인덱스에 해당하는 아이템 검색 
    /// </summary>
    /// <param name="index"></param>
    T this[Index index] { get; }

    /// <summary>
    /// 버퍼에 쓰도록 지정된 수 만큼 버퍼 배열 포인터를 밀어낸다.
    /// </summary>
    /// <param name="count"></param>
    void Advance(int count);

    ArraySegment<T> ArraySegment { get; }
}
