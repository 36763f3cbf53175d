using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// 인코더
/// </summary>
public interface IEncoder
{
    /// <summary>
    /// instance 를 바이트 배열로 인코딩
    /// </summary>
    /// <param name="source"></param>
    /// <param name="buffer"></param>
    /// <returns></returns>
    bool Encode(object source, out IReadOnlyRentedBuffer<byte> buffer);

    /// <summary>
    /// instance 를 바이트 배열로 인코딩
    /// </summary>
    /// <param name="source"></param>
    /// <param name="buffer"></param>
    /// <returns></returns>
    bool EncodeDirect(object source, IBufferWriter<byte> buffer);
}
