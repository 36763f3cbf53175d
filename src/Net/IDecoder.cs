using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// 디코더
/// </summary>
public interface IDecoder
{
    /// <summary>
    /// 바이트 배열을 지정 타입 instance로 디코딩
    /// </summary>
    /// <param name="buffer"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    bool Decode<T>(ReadOnlySequence<byte> buffer, out T source);

    /// <summary>
    /// 바이트 배열을 지정 타입 instance로 디코딩
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="sourceType"></param>
    /// <returns></returns>
    bool Decode(ReadOnlySequence<byte> buffer, Type sourceType, out object source);

    /// <summary>
    /// 바이트 배열을 지정 객체로 디코딩
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="source"></param>
    /// <returns></returns>
    bool DecodeDirect(ReadOnlySequence<byte> buffer, Type sourceType, object source);
}
