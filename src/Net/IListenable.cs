using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// Listen takes an IPEndPoint, so only IP endpoints can be listened on.
/// </summary>
public interface IListenable
{
    /// <summary>
    /// 지정 end point를 리스닝한다.
    /// </summary>
    /// <param name="localEp">end point</param>
    void Listen(IPEndPoint localEp);
}
