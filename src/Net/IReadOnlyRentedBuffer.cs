using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// read only 버퍼 인터페이스
/// </summary>
/// <typeparam name="T"></typeparam>
public interface IReadOnlyRentedBuffer<T> : IRentedBuffer<T>
{
    ReadOnlyMemory<T> WrittenMemory { get; }
    
    ReadOnlySpan<T> WrittenSpan { get; }
    
    bool IsEndOfBuffer { get; }
    
    /// <summary>
    /// 읽기 가능 여부
    /// </summary>
    bool IsReadable { get; }
    
    int ReadableBytes { get; }
    
    /// <summary>
    /// Slices with a C# Range; for example buffer[2..6] covers four elements, indices 2 to 5.
    /// </summary>
    ReadOnlySequence<T> this[Range range] { get; }
    
    ReadOnlySequence<T> ReadOnlySequence { get; }
}
