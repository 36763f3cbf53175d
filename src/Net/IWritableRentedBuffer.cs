using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// 쓰기 가능 임대 버퍼 인터페이스
/// </summary>
/// <typeparam name="T"></typeparam>
public interface IWritableRentedBuffer<T> : IReadOnlyRentedBuffer<T>, IBufferWriter<T>
{
    /// <summary>
    /// 버퍼에 쓰도록 지정된 수 만큼 버퍼 배열 포인터를 밀어낸다.
    /// </summary>
    /// <param name="count"></param>
    new void Advance(int count);

    /// <summary>
    /// 현재 버퍼를 공유하는 읽기 전용 버퍼 생성
    /// </summary>
    /// <returns></returns>
    IReadOnlyRentedBuffer<T> AsReadOnly();
}
