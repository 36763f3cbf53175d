using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// Extends IBindable, so a connectable can also Bind a local endpoint.
/// </summary>
public interface IConnectable : IBindable
{
    /// <summary>
    /// 현재 세션이 지정한 원격지와 연결이 됐는지 여부
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// 원격지에 축에 연결
    /// </summary>
    /// <param name="remoteEp"></param>
    void Connect(EndPoint remoteEp);

    /// <summary>
    /// 연결 끊기
    /// </summary>
    void Disconnect();
}
