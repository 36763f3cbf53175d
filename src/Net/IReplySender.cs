using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

/// <summary>
/// reply 패킷 에이전트
/// </summary>
public interface IReplySender
{
    /// <summary>
    /// reply 패킷 전송
    /// </summary>
    /// <param name="transport"></param>
    /// <param name="data"></param>
    /// <param name="token"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    Task ReplyAsync<T>(
        ITransport transport, 
        T data,
        CancellationToken token = default)
        where T : class;

    /// <summary>
    /// reply 액션 추가
    /// </summary>
    /// <param name="actions"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    IReplySender Add<T>(
        params Action<T, IList<object>>[] actions)
        where T : class;

    /// <summary>
    /// reply 액션 제거
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    IReplySender Remove<T>() where T : class;
}
