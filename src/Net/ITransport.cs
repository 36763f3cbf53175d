namespace ElviLor.Enc.Net;

/// <summary>
/// 통신 구현체(전송체) 인터페이스
/// </summary>
public interface ITransport
{
}

/// <summary>
/// 파생 전송체 타입을 지정하는 통신 구현체 인터페이스
/// </summary>
/// <typeparam name="TTransport">파생 전송체 타입</typeparam>
public interface ITransport<TTransport> : ITransport where TTransport : ITransport<TTransport>
{
}
