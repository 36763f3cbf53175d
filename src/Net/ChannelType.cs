namespace ElviLor.Enc.Net;

/// <summary>
/// Each value is a single bit so values combine; All sets all four bits, 0x0F.
/// </summary>
[Flags]
public enum ChannelType
{
    /// <summary>
    /// 없음
    /// </summary>
    None = 0,

    /// <summary>
    /// TCP
    /// </summary>
    Tcp = 0x01,

    /// <summary>
    /// UDP
    /// </summary>
    Udp = 0x02,

    /// <summary>
    /// DDS
    /// </summary>
    Dds = 0x04,

    /// <summary>
    /// Serial
    /// </summary>
    Serial = 0x08,

    /// <summary>
    /// ALL
    /// </summary>
    All = Tcp | Udp | Dds | Serial,
}
