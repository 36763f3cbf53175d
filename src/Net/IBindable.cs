using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// Bind takes any EndPoint, not only IPEndPoint as IListenable.Listen does.
/// </summary>
public interface IBindable
{
    /// <summary>
    /// 지역 end pointer에 바인드한다.
    /// </summary>
    /// <param name="localEp"></param>
    void Bind(EndPoint localEp);
}
