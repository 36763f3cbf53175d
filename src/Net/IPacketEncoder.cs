namespace ElviLor.Enc.Net;

public interface IPacketEncoder
{
    /// <summary>
    /// Exposes the inner IEncoder, for direct writes through EncodeDirect.
    /// </summary>
    IEncoder Encoder { get; }

    /// <summary>
    /// instance 를 바이트 배열로 인코딩
    /// </summary>
    /// <param name="message"></param>
    /// <param name="buffer"></param>
    /// <returns></returns>
    bool Encode(object message, out IReadOnlyRentedBuffer<byte> buffer);
}
