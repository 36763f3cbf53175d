/*
 * Stores a native-sized signed integer as 8 little-endian bytes, widening it to 64 bits on write
 * and casting the read value back to nint.
 */
using System.Buffers.Binary;

namespace ElviLor.Enc.Net;

/// <summary>
/// native 정수를 64비트 little-endian 바이트로 변환하는 converter이다.
/// </summary>
public sealed class NativeIntConverter : IBinaryTypeConverter
{
    public Type TargetType => typeof(nint);
    public int Size => 8;

    public void Write(Span<byte> destination, object value) => BinaryPrimitives.WriteInt64LittleEndian(destination, (nint)value);

    public object Read(ReadOnlySpan<byte> source) => (nint)BinaryPrimitives.ReadInt64LittleEndian(source);
}
