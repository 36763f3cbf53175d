using System.Buffers.Binary;

namespace ElviLor.Enc.Net;

/// <summary>
/// TCP 환경에서 패킷 조각화를 해결하기 위한 헤더 정보를 나타내는 레코드 구조체입니다.
/// 송수신 시 바이너리 프레임을 정확하게 분리하기 위해 사용됩니다.
/// </summary>
public record PacketHeaderInfo(Type Type, long Offset, long Length);

/// <summary>
/// TCP의 Stream 특성을 처리하기 위한 패킷 파서 인터페이스
/// </summary>
public interface IPacketParser
{
    /// <summary>
    /// 통신시 바이트 단위로 분리된 패킷을 모으기 위해 사용되는 패킷 헤더 길이
    /// </summary>
    int MinimumFrameLength => 4;

    /// <summary>
    /// 수신된 데이터에서 패킷 헤더를 분석하여 패킷의 타입과 시작 위치를 결정합니다.
    /// </summary>
    /// <remarks>
    /// 이 메서드는 TCP 스트림 수신 시 호출됩니다.
    /// </remarks>
    /// <param name="buffer"></param>
    /// <param name="offset"></param>
    /// <returns></returns>
    PacketHeaderInfo? OnParseHeader(IReadOnlyRentedBuffer<byte> buffer, int offset);

    /// <summary>
    /// 해더 정보 분석 이후 패킷을 처리하기 위한 정보가 유효한 크기 인지나 처리 가능한 정보인지 확인합니다.
    /// 처리가능한 정보며 MemoryBuffer의 Size가 패킷 처리에 필요한 크기 이상일 때 true를 반환합니다..
    /// </summary>
    /// <param name="buffer">버퍼의 크기</param>
    /// <returns></returns>
    bool ValidatePacketHeaderLength(IReadOnlyRentedBuffer<byte> buffer);

    /// <summary>
    /// <see cref="OnParseHeader(IReadOnlyRentedBuffer{byte}, int)"/> 에서 반환된 패킷 정보를 기반으로
    /// 지정된 바이너리 데이터를 실제 메시지 객체로 변환합니다.
    /// </summary>
    /// <remarks>
    /// 이 메서드는 TCP 조각화로 인해 단편화된 데이터가 타입별 처리기에 도달하기 전에 호출되며,
    /// <paramref name="headerInfo"/>의 Offset과 Length를 통해 유효 세그먼트만 추출하여 디코딩합니다.
    /// 변환에 성공하면 <c>true</c>를 반환하며, <paramref name="instance"/>에 수신된 객체가 담깁니다.
    /// </remarks>
    /// <param name="buffer"></param>
    /// <param name="headerInfo"></param>
    /// <param name="instance"></param>
    /// <returns></returns>
    bool OnParsePacket(IReadOnlyRentedBuffer<byte> buffer, PacketHeaderInfo headerInfo, out object instance);
}
