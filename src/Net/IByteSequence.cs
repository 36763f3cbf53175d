namespace ElviLor.Enc.Net;

/// <summary>
/// byte sequence 
/// </summary>
public interface IByteSequence
{
    /// <summary>
    /// 시퀀스 길이
    /// </summary>
    long Length { get; }

    /// <summary>
    /// 버퍼를 복사
    /// </summary>
    /// <param name="destination"></param>
    void CopyTo(Span<byte> destination);

    /// <summary>
    /// 버퍼를 슬라이스
    /// </summary>
    /// <param name="start"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    IByteSequence Slice(long start, long length);
}
