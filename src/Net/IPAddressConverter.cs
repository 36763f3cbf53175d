/*
 * Writes an IPAddress into a fixed 32-byte record and reads it back. The record holds a
 * little-endian address length (4 or 16) at offset 0, the address bytes at offset 4 and, for IPv6,
 * the ScopeId as a little-endian 64-bit value at offset 20.
 */
using System.Buffers.Binary;
using System.Net;

namespace ElviLor.Enc.Net;

/// <summary>
/// IP 주소를 IPv4/IPv6 구분, 16바이트 주소와 IPv6 ScopeId를 포함한 고정 32바이트로 변환하는 converter이다.
/// </summary>
public sealed class IPAddressConverter : IBinaryTypeConverter
{
    private const int AddressOffset = 4;
    private const int ScopeIdOffset = 20;
    private const int TotalSize = 32;

    public Type TargetType => typeof(IPAddress);
    public int Size => TotalSize;

    public void Write(Span<byte> destination, object value)
    {
        var address = (IPAddress)value;
        var bytes = address.GetAddressBytes();
        // Zeroing all 32 bytes first keeps the unused tail, and the ScopeId slot of an IPv4
        // record, at zero; destination must hold at least 32 bytes.
        destination[..TotalSize].Clear();
        BinaryPrimitives.WriteInt32LittleEndian(destination, bytes.Length);
        bytes.CopyTo(destination[AddressOffset..]);
        // ScopeId is read only for IPv6 because IPAddress.ScopeId throws for IPv4 addresses.
        if (bytes.Length == 16)
            BinaryPrimitives.WriteInt64LittleEndian(destination[ScopeIdOffset..], address.ScopeId);
    }

    public object Read(ReadOnlySpan<byte> source)
    {
        var family = BinaryPrimitives.ReadInt32LittleEndian(source);
        // Any length field other than 4 or 16, such as 0, yields IPAddress.Any.
        return family switch
        {
            4 => new IPAddress(source.Slice(AddressOffset, 4)),
            16 => new IPAddress(source.Slice(AddressOffset, 16), BinaryPrimitives.ReadInt64LittleEndian(source[ScopeIdOffset..])),
            _ => IPAddress.Any
        };
    }
}
