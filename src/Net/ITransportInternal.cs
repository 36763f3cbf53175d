namespace ElviLor.Enc.Net;

/// <summary>
/// 채널이 전송체에 자신을 연결하고 입출력을 요청하는 내부 인터페이스
/// </summary>
/// <remarks>
/// 채널은 <see cref="IChannel.Transport"/>가 설정될 때 이 인터페이스로 자신을 연결합니다.
/// </remarks>
public interface ITransportInternal
{
    /// <summary>
    /// 채널 연결
    /// </summary>
    /// <param name="channel"></param>
    void AttachChannel(IChannel channel);

    /// <summary>
    /// 채널 연결 해제
    /// </summary>
    /// <param name="channel"></param>
    void DetachChannel(IChannel channel);

    /// <summary>
    /// 읽기 시작
    /// </summary>
    /// <param name="readSize"></param>
    void BeginRead(int readSize);

    /// <summary>
    /// 메시지 쓰기
    /// </summary>
    /// <param name="message"></param>
    void Write(object message);

    /// <summary>
    /// 플러시
    /// </summary>
    void Flush();
}
