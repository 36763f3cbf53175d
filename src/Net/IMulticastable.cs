using System.Net;
using System.Net.NetworkInformation;

namespace ElviLor.Enc.Net;

/// <summary>
/// Join takes a port but Leave does not; networkInterface and localAddress are optional and default
/// to null.
/// </summary>
public interface IMulticastable
{
    /// <summary>
    /// 멀티캐스트 그룹에 조인한다.
    /// </summary>
    /// <param name="multicastAddress">멀티캐스트 주소</param>
    /// <param name="port">멀티캐스트 포트</param>
    /// <param name="networkInterface"></param>
    /// <param name="localAddress"></param>
    void JoinMulticast(IPAddress multicastAddress, int port, NetworkInterface networkInterface = null,
        IPAddress localAddress = null);

    /// <summary>
    /// 멀티캐스트 그룹에서 나간다.
    /// </summary>
    /// <param name="multicastAddress">멀티캐스트 주소</param>
    /// <param name="networkInterface"></param>
    /// <param name="localAddress"></param>
    void LeaveMulticast(IPAddress multicastAddress, NetworkInterface networkInterface = null,
        IPAddress localAddress = null);
}
